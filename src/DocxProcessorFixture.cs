/*
 * NUnit tests for DocxProcessor. A one-time setup collects the sample .is2 files. The tests then
 * give a processor an IS2 list, the English template, a RenderingEngine, an ImageCache and an
 * output path, call ProcessDocument and read ErrorMessage. The validation tests assign bad values
 * one at a time to a single processor and expect each setter to reject them with
 * ArgumentException. All paths are relative to the current working directory, so the tests depend
 * on the directory they are run from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using NUnit.Framework;
using Selmetra.Thermography.Utils;
using Selmetra.Thermography.IS2File;
using Selmetra.Thermography.SmartView.Base;
using Selmetra.Thermography.SmartView.Base.RenderingEngine;


namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
	[TestFixture]
	public class DocxProcessorFixture
	{

		Uri docUri = new Uri("/word/document.xml", UriKind.Relative);
		string SampleDir = @"..\..\UnitTesting\TestForNUnitDoNotEdit\SampleIS2\";
		/// <summary>
		/// The trailing backslash matters: GetLanguageFromDocx builds paths by plain concatenation,
		/// so the value English becomes
		/// ..\..\UnitTesting\TestForNUnitDoNotEdit\Language\English.docx.
		/// </summary>
		string languageDir = @"..\..\UnitTesting\TestForNUnitDoNotEdit\Language\";
		string validDocxFile = @"..\..\UnitTesting\TestForNUnitDoNotEdit\Language\English.docx";
		/// <summary>
		/// An existing file whose type is not docx, used where a file of the wrong type must be
		/// rejected.
		/// </summary>
		string validIS2File = @"..\..\UnitTesting\TestForNUnitDoNotEdit\SampleIS2\3_Phase_Labeled_PIP.is2";
		string validOutputFile = @"..\..\UnitTesting\TestForNUnitDoNotEdit\outputFile.docx";
		/// <summary>
		/// Filled once by FillTestParams and shared by every test that assigns it to a processor,
		/// so no test should change its contents.
		/// </summary>
		List<string> validIS2Files = new List<string>();




		/// <summary>
		/// Runs once before any test in the fixture. Directory.GetFiles returns files in no
		/// guaranteed order, and a missing SampleDir throws DirectoryNotFoundException, which fails
		/// the whole fixture. With a three-character extension, the "*.is2" pattern also matches
		/// longer extensions that start with "is2".
		/// </summary>
		[TestFixtureSetUp()]
		public void FillTestParams()
		{
			foreach (string cur in Directory.GetFiles(SampleDir, "*.is2"))
				validIS2Files.Add(cur);
		}

		[Ignore("not done")]
		public void GetLanguageFromDocx()
		{
			// Every enum value is visited, and the file name comes from the value's name, so each
			// supported language needs a matching docx in languageDir.
			foreach (SelmetraSupportedLanguages cur in Enum.GetValues(typeof(SelmetraSupportedLanguages)))
			{
				string curDocx = languageDir + cur.ToString() + ".docx";
				using (PackageHelper package = new PackageHelper(curDocx))
				{
					DocxProcessor dp = new DocxProcessor();
					XmlDocument xmlDoc = package.GetDocPart(PackageHelper.Contextex.Document);
					Assert.Fail("This test is broken used b/c GetCustomXMLLanguage is no longer supported");
					dp.Dispose();
				}
			}
		}

		/// <summary>
		/// ProcessDocument reports failure through ErrorMessage rather than by throwing, so success
		/// here means an empty message. The finally block disposes the processor even when
		/// ProcessDocument or the assertion throws.
		/// </summary>
		public void StartDocxProcessWithValidInputs()
		{
			DocxProcessor docxProcessor = new DocxProcessor();
			docxProcessor.IS2FileList = validIS2Files;
			docxProcessor.TemplateFile = validDocxFile;
			docxProcessor.RenderingEngine = new RenderingEngine();
			docxProcessor.ImageCache = new ImageCache();
			docxProcessor.OutputFileName = validOutputFile;
			try
			{
				docxProcessor.ProcessDocument();
				Assert.IsEmpty(docxProcessor.ErrorMessage);
			}
			finally
			{
				docxProcessor.Dispose();
			}
		}

		[Ignore("not done")]
		public void SetInvalidTemplate()
		{
			DocxProcessor docxProcessor = new DocxProcessor();
			try
			{
				// If the setter does not throw, Assert.Fail raises an AssertionException. That is
				// not an ArgumentException, so this catch passes it on and the test fails.
				docxProcessor.TemplateFile = null;
				Assert.Fail("Setting null template didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				docxProcessor.TemplateFile = string.Empty;
				Assert.Fail("Setting empty string didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				docxProcessor.TemplateFile = "kljajlklkl/alksj";
				Assert.Fail("Setting non existant directory didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				// The path points to a file that exists, so only its extension makes it an invalid
				// template.
				docxProcessor.TemplateFile = validIS2File;
				Assert.Fail("Setting valid file with wrong extension didn't throw an exception");
			}
			catch (ArgumentException) { }
			docxProcessor.Dispose();
		}

		[Ignore("not done")]
		public void SetInvalidIS2List()
		{
			DocxProcessor docxProcessor = new DocxProcessor();
			try
			{
				docxProcessor.IS2FileList = null;
				Assert.Fail("setting the IS2 with null didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				// An empty list is expected to be rejected, just like null.
				docxProcessor.IS2FileList = new List<string>();
				Assert.Fail("setting the IS2 with an empty list didn't throw an exception");
			}
			catch (ArgumentException) { }

			try
			{
				// Each list in this test holds three identical bad entries, so the setter must
				// reject a list in which no entry is usable.
				List<string> invalidFiles = new List<string>();
				invalidFiles.Add("");
				invalidFiles.Add("");
				invalidFiles.Add("");
				docxProcessor.IS2FileList = invalidFiles;
				Assert.Fail("setting the IS2 with a list of empty strings didn't throw an exception");
			}
			catch (ArgumentException) { }

			try
			{
				List<string> invalidFiles = new List<string>();
				invalidFiles.Add("kljajlklkl/alksj");
				invalidFiles.Add("kljajlklkl/alksj");
				invalidFiles.Add("kljajlklkl/alksj");
				docxProcessor.IS2FileList = invalidFiles;
				Assert.Fail("setting the IS2 with a list of invalid dir strings didn't throw an exception");
			}
			catch (ArgumentException) { }

			try
			{
				List<string> invalidFiles = new List<string>();
				// These docx files exist and are readable, so the setter must check the file type,
				// not only whether the file exists.
				invalidFiles.Add(validDocxFile);
				invalidFiles.Add(validDocxFile);
				invalidFiles.Add(validDocxFile);
				docxProcessor.IS2FileList = invalidFiles;
				Assert.Fail("setting the IS2 with a list of valid docx files didn't throw an exception");
			}
			catch (ArgumentException) { }

			docxProcessor.Dispose();
		}

		[Ignore("not done")]
		public void SetInvalidImageCache()
		{
			DocxProcessor docxProcessor = new DocxProcessor();
			docxProcessor.IS2FileList = validIS2Files;
			docxProcessor.TemplateFile = validDocxFile;
			docxProcessor.RenderingEngine = new RenderingEngine();
			docxProcessor.ImageCache = new ImageCache();
			docxProcessor.OutputFileName = validOutputFile;
			docxProcessor.ProcessDocument();
			Assert.AreEqual("", docxProcessor.ErrorMessage);
			docxProcessor.Dispose();
		}
		[Ignore("not done")]
		public void SetInValidOutputFile()
		{
			DocxProcessor docxProcessor = new DocxProcessor();
			try
			{
				docxProcessor.OutputFileName = null;
				Assert.Fail("setting the output file to null didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				docxProcessor.OutputFileName = string.Empty;
				Assert.Fail("setting the output file to empty string didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				docxProcessor.OutputFileName = "kljajlklkl/alksj";
				Assert.Fail("setting the directory of the output file to junk didn't throw an exception");
			}
			catch (ArgumentException) { }
			try
			{
				docxProcessor.OutputFileName = validIS2File;
				Assert.Fail("seting the output file to a file with the wrong file type didn't throw an exception");
			}
			catch (ArgumentException) { }

			// All four output-file assignments above were expected to be rejected, so no output
			// file was set. Without one, ProcessDocument is expected to report an error in
			// ErrorMessage rather than succeed.
			docxProcessor.IS2FileList = validIS2Files;
			docxProcessor.TemplateFile = validDocxFile;
			docxProcessor.RenderingEngine = new RenderingEngine();
			docxProcessor.ImageCache = new ImageCache();
			docxProcessor.ProcessDocument();
			// A zero-length message means processing went ahead without an output file, which this
			// test treats as a failure.
			if (docxProcessor.ErrorMessage.Length == 0)
				Assert.Fail("Processing document with out valid output file didn't throw an exception");

			docxProcessor.Dispose();
		}
		[Ignore("not done")]
		public void StartDocxThreadWithCoruptedTemplate()
		{
			Assert.Fail("not done");
		}
		[Ignore("not done")]
		public void StartDocxThreadWithEmptyTemplate()
		{
			Assert.Fail("not done");

		}
		[Ignore("not done")]
		public void StartDocxThreadWithValidInputsAndMeasureForMemoryLeaks()
		{
			Assert.Fail("not done");
		}
		[Ignore("not done")]
		public void ReplaceAllTags()
		{
			RenderingEngine renderingEngine = new RenderingEngine();
			List<string> invalidTags = new List<string>();
			invalidTags.Add("Report_Title");
			invalidTags.Add("Report_Subtitle");
			invalidTags.Add("Company_Name");
			invalidTags.Add("Company_Contact_Info");
			invalidTags.Add("Client_Name");
			invalidTags.Add("Client_Contact_Info");
			invalidTags.Add("Report_Date");
			Assert.Fail("this test is broken b/c GetCustomXMLLanguage is no longer supported");
		}

	}

}

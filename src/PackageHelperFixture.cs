/*
 * NUnit fixture that checks how PackageHelper reacts to an empty path, a file that is not a
 * package, a corrupt package and a file already held by another process, and how it reads and sets
 * document parts. Most cases pass only when the exception named by ExpectedException escapes, and
 * every case is marked Ignore. Sample files are found through relative paths, so results depend on
 * the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using NUnit.Framework;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
	[TestFixture]
	public class PackageHelperFixture
	{
		[Ignore]
		[ExpectedException(typeof(ArgumentException))]
		public void OpenFileWithEmptyPath()
		{
			// The object is never used, because constructing it is the whole test; Assert.Fail
			// runs only if no exception was thrown.
			new PackageHelper("");
			Assert.Fail("This should have thrown an error when the path is empty.");
		}
		
		[Ignore]
		[ExpectedException(typeof(FileFormatException))]		
		public void OpenInvalidPackage()
		{
			string filePath = @"..\..\UnitTesting\TestForNUnitDoNotEdit\oldWord.doc";
			new PackageHelper(filePath);
			Assert.Fail("This should have thrown an error b/c the package is invalid.");
		}

		[Ignore]
		[ExpectedException(typeof(XmlException))]
		public void OpenPackageWithMissingRoot()
		{
			string filePath = @"..\..\UnitTesting\TestForNUnitDoNotEdit\corupted.docx";
			new PackageHelper(filePath);
			Assert.Fail("This should have thrown an error b/c the package is corupted.");
		}
		
		[Ignore]
		[ExpectedException(typeof(IOException))]		
		public void OpenPackageAlreadyOpenInWord()
		{
			// This path is taken from the working directory itself, not two levels up, and the
			// FileInfo check fails early if the file is missing.
			string filepath = @"TestForNUnitDoNotEdit\empty.docx";
			FileInfo fi = new FileInfo(filepath);
			if (!fi.Exists) Assert.Fail("file not found " + fi);
			// Opens the file in its associated program so that another process holds it, and
			// PackageHelper is then expected to fail with an IOException.
			Process wordProcess = Process.Start(filepath);
			try
			{
				using (new PackageHelper(filepath))
				{
				}
			}
			finally
			{
				// Start gives no process when a running instance takes the file over.
				if (wordProcess != null)
				{
					// This runs in the finally block whether or not the expected exception was
					// thrown, and WaitForExit lets the process finish before the test returns.
					wordProcess.Kill();
					wordProcess.WaitForExit();
				}
			}
		}
		
		[Ignore]
		[ExpectedException(typeof(InvalidOperationException))]
		public void GetBadURIPart()
		{
			string filePath = @"..\..\UnitTesting\TestForNUnitDoNotEdit\empty.docx";
			using (PackageHelper package = new PackageHelper(filePath))
			{
				package.GetDocPart(PackageHelper.Contextex.Document);
			}
		}

		
		[Ignore]
		[ExpectedException(typeof(NullReferenceException))]
		public void SetNullDocPart()
		{
			string filePath = @"..\..\UnitTesting\TestForNUnitDoNotEdit\empty.docx";
			
			using (PackageHelper package = new PackageHelper(filePath))
			{
				package.SetPart(PackageHelper.Contextex.Document, null);
			}
		}
		
		
		[Ignore]
		public void GetDocPart()
		{
			string filePath = @"..\..\UnitTesting\TestForNUnitDoNotEdit\empty.docx";
			
			using (PackageHelper package = new PackageHelper(filePath))
			{
				XmlDocument newPart = package.GetDocPart(PackageHelper.Contextex.Document);
				if (newPart == null)
				{
					Assert.Fail("Unable to get document part");
				}
			}
		}
		

		[Ignore]
		public void CreateABunchOfNewParts()
		{
			Assert.Fail("Test not written.");
		}
	}
}

/*
 * Covers the language helpers: LanguageLookup key lookup and language list, switching a thread's
 * cultures and reading localized strings, and the result FileUtils.ValidateFile gives for each
 * kind of good or bad path.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using NUnit.Framework;
using Selmetra.Thermography.SmartView.Base.Language;
using Selmetra.Thermography.Utils;

namespace Selmetra.Thermography.SmartView.Reporting.Docx
{
    [TestFixture]
    public class LanguageLookupTests
    {
        [Test]
        public void KeysMatchIgnoringCaseAndUnknownKeysFollowTheFlag()
        {
            LanguageLookup lookup = new LanguageLookup();

            // Keys match regardless of case: lowercase image_name finds the Korean entry.
            Assert.AreEqual("이미지_이름", lookup.GetTranslation("image_name", "ko"));
            Assert.AreEqual("방사율", lookup.GetTranslation("Emissivity", "ko", false));
            // An unknown key gives null both with the default flag and with true.
            Assert.IsNull(lookup.GetTranslation("NO_SUCH_KEY", "en"));
            Assert.IsNull(lookup.GetTranslation("NO_SUCH_KEY", "en", true));
            // With the flag false, CELSIUS comes back unchanged.
            Assert.AreEqual("CELSIUS", lookup.GetTranslation("CELSIUS", "ko", false));
            // Languages lists exactly en and ko, in that order.
            CollectionAssert.AreEqual(new string[] { "en", "ko" }, LanguageLookup.Languages);
        }

        [Test]
        public void CultureFollowsTheLanguage()
        {
            Thread thread = Thread.CurrentThread;
            CultureInfo culture = thread.CurrentCulture;
            CultureInfo uiCulture = thread.CurrentUICulture;
            // The thread's cultures are restored in finally so the change does not leak into later
            // tests on the same thread.
            try
            {
                // ko is turned into the specific culture ko-KR.
                LanguageLookup.SetCultureForThread("ko", thread);
                Assert.AreEqual("ko-KR", thread.CurrentCulture.Name);
                // GetString follows the thread's UI culture; fr-FR, which has no text of its own
                // here, falls back to the English string.
                Assert.AreEqual("보고서", LanguageLookup.GetString("REPORTS"));
                thread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.AreEqual("Reports", LanguageLookup.GetString("REPORTS"));
                // An empty language sets the UI culture to the invariant culture.
                LanguageLookup.SetCultureForThread(string.Empty, thread);
                Assert.AreEqual(CultureInfo.InvariantCulture, thread.CurrentUICulture);
            }
            finally
            {
                thread.CurrentCulture = culture;
                thread.CurrentUICulture = uiCulture;
            }
        }

        [Test]
        public void ValidateFileNamesEachReason()
        {
            // The second argument says whether the file must already exist; a null or empty path
            // fails first with EMPTY_PATH.
            Assert.AreEqual(FileUtils.FileError.EMPTY_PATH, FileUtils.ValidateFile(null, true));
            Assert.AreEqual(FileUtils.FileError.EMPTY_PATH, FileUtils.ValidateFile(string.Empty, false, ".docx"));
            // A wrong extension is reported for a file that exists.
            Assert.AreEqual(FileUtils.FileError.WRONG_EXTENSION, FileUtils.ValidateFile(TestReports.Phase, true, ".docx"));
            Assert.AreEqual(FileUtils.FileError.NONE, FileUtils.ValidateFile(TestReports.Phase, true, ".IS2"));
            Assert.AreEqual(FileUtils.FileError.NONE, FileUtils.ValidateFile(TestReports.Phase, true));
            Assert.AreEqual(FileUtils.FileError.FILE_NOT_FOUND, FileUtils.ValidateFile("missing.is2", true));
            // When the file need not exist, only its folder must: a new name in the temp folder
            // passes, and a missing folder gives DIRECTORY_NOT_FOUND.
            Assert.AreEqual(FileUtils.FileError.NONE, FileUtils.ValidateFile(Path.Combine(Path.GetTempPath(), "new.docx"), false, ".docx"));
            Assert.AreEqual(FileUtils.FileError.DIRECTORY_NOT_FOUND, FileUtils.ValidateFile("no/such/folder/new.docx", false, ".docx"));
        }
    }
}

/*
 * These tests check the loader's text lookups: each error constant on Helper must have a text, and
 * resource keys of the form prefix_id_argument must resolve to texts with the argument inserted.
 */
using System.Linq;
using System.Reflection;
using Lanrovel.ApplicationLoader;
using Xunit;

namespace ApplicationLoader.Tests
{
    /// <summary>Job 7: the loader's texts.</summary>
    public class TextTests
    {
        [Fact]
        public void EveryErrorNumberHasItsTextAndProgressAndErrorKeysBecomeTexts()
        {
            // Reflection picks every literal field whose name starts with "Error", so a new error
            // constant without a text fails this test.
            foreach (FieldInfo error in typeof(Helper).GetFields().Where(field => field.IsLiteral && field.Name.StartsWith("Error")))
            {
                Assert.False(string.IsNullOrEmpty(ApplicationLoaderTextHandler.GetErrorText((int)error.GetRawConstantValue())), error.Name);
            }

            Assert.Equal("Parameter C00058/0 is left out of the selection.", ApplicationLoaderTextHandler.GetInfoText(41, "C00058/0"));
            // An unknown number returns the fallback text the caller supplies.
            Assert.Equal("no text", ApplicationLoaderTextHandler.GetErrorText(1234, "no text"));

            Assert.Equal("Writing /Program.bin", Helper.GetNotifyProgressTextFromResource("TextForProgress_0003_/Program.bin").Text);
            // A NotifyProgress key resolves to empty text, even though it carries an argument.
            Assert.Equal(string.Empty, Helper.GetNotifyProgressTextFromResource("NotifyProgress_1_ftp://plc/app.bin").Text);
            // Progress id 1001 is flagged as debug output.
            Assert.True(Helper.GetNotifyProgressTextFromResource("TextForProgress_1001").Debug);

            Assert.Equal("C00011/0 could not be written.", Helper.GetErrorObjectTextFromResource("TextForErrorObject_1_C00011/0").Text);
            // A string that does not match the key pattern comes back unchanged.
            Assert.Equal("User abort", Helper.GetErrorObjectTextFromResource("User abort").Text);
        }

        [Fact]
        public void AProgressIdWrittenWithoutLeadingZerosKeepsItsWholeArgument()
        {
            // Id "3" resolves the same as "0003", and the rest of the key stays the argument.
            Assert.Equal("Writing /Program.bin", Helper.GetNotifyProgressTextFromResource("TextForProgress_3_/Program.bin").Text);
        }
    }
}

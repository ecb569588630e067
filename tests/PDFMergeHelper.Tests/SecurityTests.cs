using System;
using PDFMergeCli;
using Xunit;

namespace PDFMergeHelper.Tests
{
    // Encryption settings stored as one string
    public class SecurityTests
    {
        [Fact]
        public void EveryChoiceSurvivesTheStringAndAnEmptyStringResets()
        {
            foreach (Security.EncryptionChanges changes in Enum.GetValues(typeof(Security.EncryptionChanges)))
                foreach (Security.EncryptionPrint print in Enum.GetValues(typeof(Security.EncryptionPrint)))
                    foreach (Security.EncryptionCopy copy in Enum.GetValues(typeof(Security.EncryptionCopy)))
                    {
                        Security s = new Security { EChanges = changes, EPrint = print, ECopy = copy, Open = "open pw", Master = "Master-Password 1" };
                        Security back = new Security { String = s.String };
                        Assert.Equal(new object[] { changes, print, copy, "open pw", "Master-Password 1" },
                            new object[] { back.EChanges, back.EPrint, back.ECopy, back.Open, back.Master });
                    }

            Security reset = new Security { ECopy = Security.EncryptionCopy.Full, EPrint = Security.EncryptionPrint.HighRes, Open = "a", Master = "b" };
            reset.String = "";
            Assert.Equal(new Security().String, reset.String);
        }
    }
}

/*
 * Round-trips a BackupProfile through AsXmlString and AsObjectFromXml, checking that all five
 * fields survive, including a password holding a space, a quote and a trailing backslash.
 */
using System;
using TorraDex.SqlAzureBackup.Client.Code;
using Xunit;

namespace TorraDex.SqlAzureBackup.Tests
{
    public class ExtensionsTests
    {
        [Fact]
        public void ProfileSurvivesXml()
        {
            var prof = new BackupProfile { ProfileName = "Daily", Server = "myserver", Catalog = "shop", User = "admin", Password = "p w\"d\\" };

            var back = prof.AsXmlString().AsObjectFromXml<BackupProfile>();

            Assert.Equal(new[] { "Daily", "myserver", "shop", "admin", "p w\"d\\" }, new[] { back.ProfileName, back.Server, back.Catalog, back.User, back.Password });
        }

        [Fact]
        public void TextThatIsNotAProfileThrows()
        {
            // Text that is not XML makes the parse fail with InvalidOperationException instead of
            // returning null.
            Assert.Throws<InvalidOperationException>(() => "not xml".AsObjectFromXml<BackupProfile>());
        }
    }
}

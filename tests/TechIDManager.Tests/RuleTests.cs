/*
 * Unit tests for the password generator, the RSA string helpers, the directory-name helpers, the
 * JSON-backed data store and the user-name templates. Each test class builds its subject directly
 * and checks the results with xUnit assertions. Only the template tests touch the disk. They do so
 * through WorkFolder, which points the process working directory at a private temp folder for the
 * length of one test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TechIDManager.AzureAD;
using Telreria;
using Xunit;
using static Telreria.RESTData;

// The agent reads LocalDataStore.json and graph-directory.json from the working directory and
// keeps User's role cache in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TechIDManager.Tests
{
    /// <summary>
    /// A fresh folder made the working directory for one test.
    /// </summary>
    public sealed class WorkFolder : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format gives each instance its own 32-hex-digit folder name.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "techid-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the directory that
        /// was current before the switch below.
        /// </summary>
        readonly string previous = Directory.GetCurrentDirectory();

        public WorkFolder()
        {
            Directory.CreateDirectory(Path);
            // Must follow CreateDirectory, because a directory that does not exist cannot be made
            // current.
            Directory.SetCurrentDirectory(Path);
        }

        public void Dispose()
        {
            // Restores the old directory before the recursive delete, so the folder is no longer
            // in use when it is removed along with any files a test wrote into it.
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(Path, true);
        }
    }

    public class PasswordGeneratorTests
    {
        [Fact]
        public void CriteriaPickTheSetsAndLookAlikesAreLeftOut()
        {
            // With only numbers enabled, every character is expected to come from the digits minus
            // the look-alikes 0 and 1.
            var criteria = new PasswordCriteria { Length = 256, IncludeNumbers = true };
            string password = new PasswordGenerator(criteria).CreatePassword();

            Assert.Equal(256, password.Length);
            Assert.All(password, c => Assert.Contains(c, "23456789"));
            // Checks all 255 adjacent pairs, so no character may repeat its neighbour.
            for (int i = 1; i < password.Length; i++)
                Assert.NotEqual(password[i - 1], password[i]);
        }

        [Fact]
        public void LengthIsClampedTo8Through256()
        {
            // A length of 0 rises to the minimum of 8, and 1000 drops to the maximum of 256.
            Assert.Equal(8, new PasswordGenerator(new PasswordCriteria { Length = 0, IncludeLowerCase = true }).CreatePassword().Length);
            Assert.Equal(256, new PasswordGenerator(new PasswordCriteria { Length = 1000, IncludeLowerCase = true }).CreatePassword().Length);
        }

        [Fact]
        public void DashesSplitIntoGroupsOfFour()
        {
            // A null criteria is expected to give four dash-separated groups of 4. Length 10 with
            // dashes on gives groups of 4, 4 and 2, so the dashes are not counted in the length.
            Assert.Matches("^[^-]{4}-[^-]{4}-[^-]{4}-[^-]{4}$", new PasswordGenerator((PasswordCriteria)null).CreatePassword());
            Assert.Matches("^[^-]{4}-[^-]{4}-[^-]{2}$", new PasswordGenerator(new PasswordCriteria { Length = 10, IncludeUpperCase = true, IncludeDashes = true }).CreatePassword());
        }

        [Fact]
        public void EverySetOffFallsBackToAllSets()
        {
            // With no character set enabled, the generator is expected to fall back to all sets,
            // seen as both cases of letters and no look-alike characters.
            string password = new PasswordGenerator(new PasswordCriteria { Length = 256 }).CreatePassword();

            Assert.Equal(256, password.Length);
            Assert.Contains(password, char.IsLower);
            Assert.Contains(password, char.IsUpper);
            Assert.DoesNotContain(password, c => "Il1O0".Contains(c));
        }
    }

    public class RSATests
    {
        [Fact]
        public void EncryptedTextDecryptsOnlyWithTheMatchingKey()
        {
            var rsa = new RSA();
            rsa.CreateKey(2048);
            var other = new RSA();
            other.CreateKey(2048);

            string encrypted = rsa.EncryptS("jsmith.acme@contoso.example");

            // Ciphertext is expected as uppercase hex byte pairs joined by dashes, like "0A-FF".
            Assert.Matches("^([0-9A-F]{2}-)+[0-9A-F]{2}$", encrypted);
            Assert.Equal("jsmith.acme@contoso.example", rsa.DecryptS(encrypted));
            // A key from a separate CreateKey call cannot decrypt, and the failure is a plain
            // Exception whose message starts with "Error Decrypting".
            Assert.StartsWith("Error Decrypting", Assert.Throws<Exception>(() => other.DecryptS(encrypted)).Message);
        }

        [Fact]
        public void MissingKeysThrow()
        {
            // Both directions throw before CreateKey has made a key.
            Assert.Throws<Exception>(() => new RSA().EncryptS("text"));
            Assert.Throws<Exception>(() => new RSA().DecryptS("0A-FF"));
        }
    }

    public class ActiveDirectoryUtilityTests
    {
        [Fact]
        public void SanitizingRemovesWhiteSpaceAndReservedCharactersAfterTheCap()
        {
            // Spaces, tabs and the characters @ : " [ ] are removed, while dots are kept.
            Assert.Equal("jsmith.acmex", "j smith.\tacme@:\"x\"[]".SanitizeForActiveDirectoryName());
            // The input has 101 characters. Capping it at 100 leaves 99 a's plus the @, and
            // removing the @ gives the expected 99.
            Assert.Equal(99, (new string('a', 99) + "@b").SanitizeForActiveDirectoryName().Length);
        }

        [Fact]
        public void SamNameIsCutTo20WithoutTrailingDots()
        {
            // Cutting to 20 characters leaves a trailing dot as the 20th character, and dropping
            // that dot leaves 19.
            Assert.Equal("abcdefghijklmnopqrs", ActiveDirectoryUtility.MakeSAMAccountName("abcdefghijklmnopqrs.tuvwxyz"));
            // Trailing dots are stripped even when the name is already under 20 characters.
            Assert.Equal("jsmith.acme", ActiveDirectoryUtility.MakeSAMAccountName("jsmith.acme.."));
        }
    }

    public class DataStorageTests
    {
        [Fact]
        public void JsonRoundTripKeepsTheState()
        {
            var storage = new DataStorage { TenantID = "tenant", ClientID = "client", DomainName = "contoso.example", LastRun = new DateTime(2026, 1, 2, 3, 4, 5) };
            // FindTech creates the entry on its first call, so setting ObjectId through it stores
            // the value in the user list.
            storage.FindTech("jsmith").ObjectId = "object-1";

            var read = DataStorage.FromJson(storage.ToJson());

            Assert.Equal("tenant", read.TenantID);
            Assert.Equal("contoso.example", read.DomainName);
            Assert.Equal(storage.LastRun, read.LastRun);
            // LastRun must survive ToJson and FromJson down to the second.
            Assert.Equal("object-1", read.FindTech("jsmith").ObjectId);
        }

        [Fact]
        public void FindTechGetsOrCreates()
        {
            var storage = new DataStorage();

            var created = storage.FindTech("jsmith");

            Assert.Same(created, storage.FindTech("jsmith"));
            // The lookup is case-sensitive, so a different casing adds a second entry, which makes
            // the count 2.
            Assert.NotSame(created, storage.FindTech("JSmith"));
            Assert.Equal(2, storage.Users.Count);
        }

        [Fact]
        public void BadJsonGivesNull()
        {
            // Malformed or null input gives null rather than an exception.
            Assert.Null(DataStorage.FromJson("{not json"));
            Assert.Null(DataStorage.FromJson((string)null));
        }
    }

    public class UserNameTemplateTests
    {
        /// <summary>
        /// The company addon and the login name are fixed, so only the first and last names change
        /// between tests.
        /// </summary>
        static Tech Tech(string first, string last) =>
            new Tech { Name = "jsmith", FirstName = first, LastName = last, UserNameAddon = "acme", TechId = 1, Status = "active", ADGroups = new() };

        /// <summary>
        /// Shared by all the template tests, which use it as the domain after the @ in the user
        /// name.
        /// </summary>
        static readonly DataStorage Storage = new DataStorage { DomainName = "contoso.example" };

        [Fact]
        public void DefaultTemplates()
        {
            // The new folder has no LocalDataStore.json, so User uses its default templates.
            using var folder = new WorkFolder();

            var user = new User(Tech("John", "Smith"), Storage);

            Assert.Equal("jsmith.acme@contoso.example", user.AD_UserName);
            Assert.Equal("John Smith", user.AD_DisplayName);
            Assert.Equal("Technician account for support from acme.", user.AD_AccountDescription);
            Assert.True(user.UsernameChange);
            // With no last name, the display name falls back to the part of the user name before
            // the @.
            Assert.Equal("jsmith.acme", new User(Tech("John", null), Storage).AD_DisplayName);
        }

        [Fact]
        public void TemplateFromLocalDataStore()
        {
            using var folder = new WorkFolder();
            // The space between {last} and {company} does not appear in the expected user name, so
            // white space is expected to be stripped.
            File.WriteAllText("LocalDataStore.json", "{\"UserName\": \"{firstinitial}{last} {company}\", \"DisplayName\": \"{last}, {first}\"}");

            var user = new User(Tech("J", "Smith"), Storage);

            Assert.Equal("JSmithacme@contoso.example", user.AD_UserName);
            Assert.Equal("Smith, J", user.AD_DisplayName);
        }

        [Fact]
        public void PlaceholderWithNoValueThrows()
        {
            using var folder = new WorkFolder();
            File.WriteAllText("LocalDataStore.json", "{\"UserName\": \"{first}.{company}\"}");

            // A placeholder whose value is null makes the constructor throw, and the message names
            // that placeholder.
            var error = Assert.Throws<Exception>(() => new User(Tech(null, "Smith"), Storage));
            Assert.Contains("{first}", error.Message);

            // Overwriting the file between constructions works because each User reads the file
            // again.
            File.WriteAllText("LocalDataStore.json", "{\"UserName\": \"{firstinitial}{last}\"}");
            error = Assert.Throws<Exception>(() => new User(Tech(null, "Smith"), Storage));
            Assert.Contains("{firstinitial}", error.Message);
        }
    }
}

/*
 * Pins the behaviour of the Data library in five areas: reading update rules from JSON, carrying
 * console messages and their typed payloads through JSON, refusing unknown payload types, finding
 * and unpacking zips by parts of their names, and widening and shortening version strings. Each
 * fact builds its input in memory or in a new Guid-named temp folder. As a result, the facts share
 * no state and can run in any order.
 */
using Data.DTOs;
using Data.Enums;
using Data.Extentions;
using Data.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        [Fact]
        public void RulesWithShortVersionKeysAreRead()
        {
            // Both a single string and an array fill ForcedFor, and "updateTo": "not a version"
            // must read as null rather than fail the whole file.
            var rules = JsonConvert.DeserializeObject<UpdateRulesInfo>(@"{
                ""main"": { ""1.2"": { ""sdkVersion"": ""V9"", ""updateTo"": ""1.3"", ""forcedFor"": ""1.0"" } },
                ""updater"": { ""latest"": { ""minRefVersion"": ""1.0"" }, ""2.1"": { ""minRefVersion"": ""1.0"", ""forcedFor"": [""2.0"", ""bad""] } },
                ""instance"": { ""1.0.1"": { ""sdkVersion"": ""V9"", ""updateTo"": ""not a version"" } },
                ""licenseServiceUrl"": ""http://localhost/license""
            }");

            var main = rules.Main[new Version(1, 2, 0, 0)];
            Assert.Equal(new Version(1, 3, 0, 0), main.UpdateTo);
            Assert.Equal(new[] { new Version(1, 0, 0, 0) }, main.ForcedFor);
            // A key that is no version is passed over with its value; the next key is still read.
            var updater = Assert.Single(rules.Updater);
            Assert.Equal(new Version(2, 1, 0, 0), updater.Key);
            // Within the array, "bad" is dropped and "2.0" is kept.
            Assert.Equal(new[] { new Version(2, 0, 0, 0) }, updater.Value.ForcedFor);
            Assert.Null(rules.Instance[new Version(1, 0, 1, 0)].UpdateTo);
            Assert.Equal("http://localhost/license", rules.LicenseServiceUrl);
        }

        [Fact]
        public void ConsoleMessagesRoundTripThroughTheDataConverter()
        {
            // Culture, a four-part version and a list are each read back below, so the converter
            // must carry all three through JSON.
            var request = new ConsoleAppMessageInfo(ConsoleAppMessageType.Request, ConsoleAppMethod.CheckUpdates, new ConsoleAppDataCheckUpdateRequest
            {
                Culture = new CultureInfo("ru-RU"),
                MainPluginVersion = new Version(1, 2, 3, 4),
                SupportedSdkVersions = new List<string> { "v9" },
            });
            var response = new ConsoleAppMessageInfo(ConsoleAppMessageType.Response, ConsoleAppMethod.CheckUpdates, new ConsoleAppDataCheckUpdateResponse { Success = true, IsNeedUpdateInstance = true });

            var requestJson = JsonConvert.SerializeObject(request);
            // The quoted name shows that the method is written as the enum's name, not as its
            // number.
            Assert.Contains("\"CheckUpdates\"", requestJson);
            // Data comes back as the concrete request class, chosen from the JSON itself rather
            // than from the declared IConsoleAppMessageData.
            var readRequest = Assert.IsType<ConsoleAppDataCheckUpdateRequest>(JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(requestJson).Data);
            Assert.Equal("ru-RU", readRequest.Culture.Name);
            Assert.Equal(new Version(1, 2, 3, 4), readRequest.MainPluginVersion);
            Assert.Equal(new[] { "v9" }, readRequest.SupportedSdkVersions);

            var readResponse = JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(JsonConvert.SerializeObject(response));
            Assert.Equal(ConsoleAppMessageType.Response, readResponse.Type);
            // Flags never set, such as IsNeedUpdateMainPlugin, are expected to read back as false.
            var data = readResponse.Data.Deserialize<ConsoleAppDataCheckUpdateResponse>();
            Assert.True(data.Success);
            Assert.True(data.IsNeedUpdateInstance);
            Assert.False(data.IsNeedUpdateMainPlugin);
            // A message built without data keeps Data null through the round trip instead of
            // gaining an empty payload.
            Assert.Null(JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(JsonConvert.SerializeObject(new ConsoleAppMessageInfo(ConsoleAppMessageType.Response, ConsoleAppMethod.CheckUpdates))).Data);
        }

        [Fact]
        public void UnknownDataTypeIsRefused()
        {
            // A payload whose type is "Other" must stop reading with NotSupportedException naming
            // that type, rather than leaving Data null.
            var ex = Assert.Throws<NotSupportedException>(() => JsonConvert.DeserializeObject<ConsoleAppMessageInfo>(@"{""type"":""Request"",""method"":""None"",""data"":{""type"":""Other""}}"));
            Assert.Contains("Other", ex.Message);
        }

        [Fact]
        public void ZipFoundByNamePartsIsExtractedOverExistingFiles()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var source = Directory.CreateDirectory(Path.Combine(dir, "source")).FullName;
            File.WriteAllText(Path.Combine(source, "Updater.exe"), "new");
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(source, "lib")).FullName + "/a.dll", "new");
            ZipFile.CreateFromDirectory(source, Path.Combine(dir, "Updater_1.1.zip"));
            // This file matches only the part "1.1" and is not a real archive, so the test would
            // fail if the helper picked it.
            File.WriteAllText(Path.Combine(dir, "Other_1.1.zip"), "not a zip");
            var target = Directory.CreateDirectory(Path.Combine(dir, "target")).FullName;
            File.WriteAllText(Path.Combine(target, "Updater.exe"), "old");
            // The target already holds an old Updater.exe and lib/old.dll. The assertions below
            // expect the exe overwritten and lib holding only a.dll.
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(target, "lib")).FullName + "/old.dll", "old");

            // Every name part must occur in the zip's file name: "Updater_1.1.zip" holds both
            // parts, while "Other_1.1.zip" holds only "1.1".
            ZipFileHalper.ExtractToDirectory(dir, new List<string> { "Updater", "1.1" }, target, true);

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Updater.exe")));
            Assert.Equal(new[] { Path.Combine(target, "lib", "a.dll") }, Directory.GetFiles(Path.Combine(target, "lib")));
            // After extraction, the matched zip is expected to be deleted, and no tempUnzip folder
            // may remain in the target.
            Assert.False(File.Exists(Path.Combine(dir, "Updater_1.1.zip")));
            Assert.False(Directory.Exists(Path.Combine(target, "tempUnzip")));
            // The first call deleted the only zip containing "Updater", so this call, which takes
            // the default last argument, finds nothing.
            Assert.Throws<FileNotFoundException>(() => ZipFileHalper.ExtractToDirectory(dir, new List<string> { "Updater" }, target));
        }

        [Fact]
        public void VersionsAreWidenedAndShortened()
        {
            Assert.Equal("1.2.0.0", VersionHelper.EnsureFullVersionFormat("1.2"));
            Assert.Equal("1.2.3.4", VersionHelper.EnsureFullVersionFormat("1.2.3.4"));
            Assert.Equal("1.2", new Version(1, 2, 0, 0).TransformVersion());
            Assert.Equal("1.2.0.1", new Version(1, 2, 0, 1).TransformVersion());
        }
    }
}

/*
 * Each test starts its own FrontRun with updater type None and waits for the plug-in's started
 * notification. It then presses buttons by sending their numbers on standard input (1 restart, 2
 * check updates, 3 update settings, 4 execute) or sends "quit". Finally it checks the printed
 * lines and the plug-in log.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The plug-in's jobs with the stub updater, through the front stand-in as it joins the plug-in.
    /// </summary>
    public class PluginJobTests
    {
        /// <summary>
        /// The notification printed once the plug-in has started; every test waits for it before
        /// pressing a button.
        /// </summary>
        private const string Started = "[notification] SamplePlugin: SamplePlugin запущен!";

        [Fact]
        public void StartAddsTheButtonsAndReadsTheHostFacts()
        {
            using (var run = new FrontRun("None").Start())
            {
                // The whole output up to the prompt comes back and is checked for the notification
                // and button 4.
                var output = run.WaitFor("Type a button's number");
                Assert.Contains(Started, output);
                Assert.Contains("4. SamplePlugin: Выполнить", output);
                var log = run.Log;
                Assert.Contains("SampleInstance 1.0.0.0 initialized", log);
                // A hardware id of exactly 40 word characters in quotes.
                Assert.Matches(@"HwId: ""\w{40}""", log);
                Assert.Contains("iikoFront process id: ", log);
                Assert.DoesNotContain("Not Found", log);
                Assert.Contains("\"dealerName\":\"ООО «Дилер Восток»\"", log);
                Assert.Contains("\"iikoServerUrl\":\"http://localhost:8080/\"", log);
                Assert.Contains("\"sdkVersion\":\"v9\"", log);
            }
        }

        [Fact]
        public void RestartDisposesThePluginAndEndsTheFrontForARestart()
        {
            using (var run = new FrontRun("None").Start())
            {
                run.WaitFor(Started);
                run.Send("1");
                run.WaitFor("[popup] Перезапустить: Успешно");
                // Waits at most 15 seconds for the reboot request after the popup.
                run.WaitFor("[reboot]", 15);
                run.WaitForExit();
                // Ending with the host's reboot code, not 0, tells a restart apart from a quit.
                Assert.Equal(FrontHost.Program.RebootExitCode, run.ExitCode);
                Assert.Contains("SampleInstance disposed", run.Log);
            }
        }

        [Fact]
        public void UpdateSettingsReadsTheChangedFile()
        {
            using (var run = new FrontRun("None").Start())
            {
                run.WaitFor(Started);
                // Rewrites settings.json under the running front. Button 3 rereads it, and button
                // 2 then sends the licence request to the changed URL, which the log must show.
                run.WriteSettings("None", "license?changed=1");
                run.Send("3");
                run.WaitFor("[popup] Обновить настройки: Успешно");
                run.Send("2");
                run.WaitFor("[popup] Проверить обновления: Успешно");
                Assert.Contains($"'http://127.0.0.1:{run.Port}/license?changed=1'", run.Log);
            }
        }

        [Fact]
        public void CheckUpdatesSendsTheLicenceRequestThatIsRefused()
        {
            using (var run = new FrontRun("None").Start())
            {
                run.WaitFor(Started);
                run.Send("2");
                run.WaitFor("[popup] Проверить обновления: Успешно");
                var log = run.Log;
                // Exactly two refused responses and two unsupported CheckUpdates answers are
                // expected in the log.
                Assert.Equal(2, Regex.Matches(log, @"Response \[Forbidden\]").Count);
                Assert.Equal(2, Regex.Matches(log, "Unsupported method 'CheckUpdates'").Count);
                Assert.Contains("\"instancePluginVersion\":\"1.0.0.0\"", log);
            }
        }

        [Fact]
        public void ExecuteRunsTheLoadedInstance()
        {
            using (var run = new FrontRun("None").Start())
            {
                run.WaitFor(Started);
                run.Send("4");
                run.WaitFor("[notification] SampleInstance: SampleInstance 1.0.0.0 executed");
            }
        }

        [Fact]
        public void QuitDisposesThePlugin()
        {
            using (var run = new FrontRun("None").Start())
            {
                run.WaitFor(Started);
                // Quitting ends the front with exit code 0 after the plug-in and its instance are
                // disposed.
                run.Send("quit");
                run.WaitFor("Plug-in disposed");
                run.WaitForExit();
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("WARN Dispose plugin.", run.Log);
                Assert.Contains("SampleInstance disposed", run.Log);
            }
        }
    }
}

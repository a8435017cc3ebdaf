/*
 * Drives the console's command dispatcher with a recording console, and checks the admin pipe's
 * permission rule by user name.
 */
using System.Security;
using DraftSearch.Console;
using DraftSearch.Console.Pipe;
using DraftSearch.Server.Pipe;
using Xunit;

namespace DraftSearch.Tests
{
    public class CommandRulesTests
    {
        [Fact]
        public void UnknownOrMissingCommandsAreNotInvoked()
        {
            var output = new RecordingOutput();
            var serviceController = new ServiceControllerFactory().GetServiceController("PilotDraftSearchServer");
            using (var controller = new CommandsController("DraftSearch", new CommandSender(output), output, serviceController))
            {
                controller.RegisterCommands();

                // An empty argument list and an unregistered switch both return false. The help
                // switch returns true and writes the help text checked below.
                Assert.False(controller.InvokeCommand(new string[0]));
                Assert.False(controller.InvokeCommand(new[] { "--bogus" }));
                Assert.True(controller.InvokeCommand(new[] { "-?" }));
            }
            // The help writes the url placeholder in braces, the same braces the connect test
            // wraps around its url.
            Assert.Contains("-c,--connect {database url} - Connect to the Pilot-Server with new parameters.", output.Text);
        }

        [Fact]
        public void OffWindowsOnlyRootPassesThePipePermissionCheck()
        {
            var security = new PipeStreamSecurity();

            // Only "root" passes; another name, and null, each throw SecurityException.
            security.CheckPermissions("root");
            Assert.Throws<SecurityException>(() => security.CheckPermissions("nobody"));
            Assert.Throws<SecurityException>(() => security.CheckPermissions(null));
        }
    }
}

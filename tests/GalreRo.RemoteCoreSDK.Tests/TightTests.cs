/*
 * Drives the viewer core against StandIn and ScriptedServer servers to check four things: how the
 * Tight security type picks among the authentications it is offered, how VNC and SRP
 * authentication succeed or fail on the password, how a dispatcher request is answered, and how a
 * registered extension gets its writer, capabilities and messages. Most tests go through Start,
 * which builds a TestConsumer and a CoreManager on loopback and awaits the manager's start. The
 * extension test drives the core directly and scripts the server's bytes itself. Outcomes are read
 * from the consumer's event strings and from lines the server logs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalreRo.RemoteCoreSDK.Viewer;
using GalreRo.RemoteCoreSDK.Viewer.Constants;
using GalreRo.RemoteCoreSDK.Viewer.Data;
using GalreRo.RemoteCoreSDK.Viewer.Logging;
using GalreRo.RemoteCoreSDK.Viewer.Network;
using GalreRo.RemoteCoreSDK.Viewer.RFB;
using Xunit;

namespace GalreRo.RemoteCoreSDK.Tests
{
    /// <summary>
    /// The Tight security type, SRP, the dispatcher greeting and the extension hook-up.
    /// </summary>
    public class TightTests
    {
        private static async Task<(CoreManager, TestConsumer)> Start(StandIn server, string password, Action<TestConsumer> setup = null)
        {
            var consumer = new TestConsumer(core => core.StartAsync("127.0.0.1", server.Port)) { Password = password };
            setup?.Invoke(consumer);
            var manager = new CoreManager(consumer, new LoggersConnector());
            await manager.Start();
            return (manager, consumer);
        }

        [Theory]
        [InlineData("", null, "Tunnel 0")]
        [InlineData("--password pw", null, "VncAuth ok")]
        [InlineData("--password pw --srp", TightSecurityTypes.SRPAuthentication, "SrpAuth ok")]
        public async Task Each_tight_auth_capability_connects(string options, TightSecurityTypes? choice, string serverLine)
        {
            using (var server = new StandIn(options))
            {
                string offers = null;
                // offers stays null unless the core actually calls the chooser, which lets the
                // later assertion tell whether a choice was asked for.
                var (manager, consumer) = await Start(server, "pw", c => c.ChooseTightAuth = offered =>
                {
                    offers = string.Join(",", offered);
                    return choice;
                });
                // Every row must first settle on the Tight security type, 16, before the server
                // logs which path it took.
                server.WaitLine(l => l == "SecurityType 16");
                // Waiting for either CoreChanged or any Error event lets a failed session end the
                // wait at once and fail the assertion, instead of running into a timeout.
                Assert.Equal("CoreChanged", consumer.WaitEvent(e => e == "CoreChanged" || e.StartsWith("Error")));
                server.WaitLine(l => l == serverLine);
                // Trace: in the first two rows the chooser is never called, so offers is still
                // null even though the second row ends in VNC authentication. In the third row
                // both methods are passed in this order, and the chooser's SRP pick is used.
                Assert.Equal(choice == null ? null : "VNCAuthentication,SRPAuthentication", offers);
                manager.Stop();
            }
        }

        [Theory]
        [InlineData(TightSecurityTypes.VNCAuthentication, "VncAuth failed")]
        [InlineData(TightSecurityTypes.SRPAuthentication, "SrpAuth failed")]
        public async Task A_wrong_password_fails_under_each(TightSecurityTypes choice, string serverLine)
        {
            using (var server = new StandIn("--password pw --srp"))
            {
                // The chooser ignores what is offered and forces one method, so the same wrong
                // password is tried under VNC and under SRP. Each must raise an AuthError event
                // and be logged as failed by the server.
                var (manager, consumer) = await Start(server, "nope", c => c.ChooseTightAuth = offered => choice);
                consumer.WaitEvent(e => e == "AuthError AuthError");
                server.WaitLine(l => l == serverLine);
            }
        }

        [Fact]
        public async Task An_unusable_choice_fails_as_unknown_and_tight_can_be_turned_off()
        {
            using (var server = new StandIn("--password pw --srp"))
            {
                // Both methods are offered here, so a null answer is no usable choice and surfaces
                // as AuthUnknownType.
                var (_, consumer) = await Start(server, "pw", c => c.ChooseTightAuth = offered => null);
                consumer.WaitEvent(e => e == "AuthError AuthUnknownType");

                // The same server takes a second session. With Tight switched off in the
                // consumer's settings, the server logs security type 2 and the password still
                // connects.
                var (manager, _) = await Start(server, "pw", c => c.Settings.IsTightEnabled = false);
                Wait.Until(() => manager.IsConnected);
                server.WaitLine(l => l == "SecurityType 2");
                manager.Stop();
            }
        }

        [Fact]
        public async Task The_dispatcher_is_answered_with_the_host_id_or_the_session_fails()
        {
            using (var server = new StandIn("--dispatcher-id 77"))
            {
                // DispatcherId supplies the consumer's answer to the dispatcher request. The event
                // reports predefined=False because no PredefinedDispatcherId setting was made.
                var (manager, consumer) = await Start(server, null, c => c.DispatcherId = 77);
                consumer.WaitEvent(e => e == "DispatcherIdRequested predefined=False");
                Wait.Until(() => manager.IsConnected);
                // The id the consumer gave is kept on the core as DispatcherHostId and is also
                // what the server logs.
                Assert.Equal(77u, manager.Core.DispatcherHostId);
                server.WaitLine(l => l == "Dispatcher ID:77");
                manager.Stop();

                // Setting PredefinedDispatcherId flips the flag in the requested event to True.
                var (_, predefined) = await Start(server, null, c => { c.Settings.PredefinedDispatcherId = 77; c.DispatcherId = 77; });
                predefined.WaitEvent(e => e == "DispatcherIdRequested predefined=True");

                // With no dispatcher id configured, the same request ends in a session
                // initialization error.
                var (_, none) = await Start(server, null);
                none.WaitEvent(e => e == "Error Session initialization failed");
            }
        }

        /// <summary>
        /// Records each call the core makes on it into Calls, so the test can check the order of
        /// the hook-up and every message it is handed.
        /// </summary>
        private class Extension : IViewerCoreExtension, IMessageHandler
        {
            public IViewerCoreBinaryWriter Output;
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();
            public void SetOutput(IViewerCoreBinaryWriter writer) { Output = writer; Calls.Add("SetOutput"); }
            public void RegisterCapabilities(ICapabilitiesManager manager)
            {
                // Each capability is a 32-bit code with a four-letter vendor and an eight-letter
                // name. The server message is bound to this object as its handler, while the
                // client message is only announced.
                manager.AddServerMessageCapability(0xFC000101, "TGHT", "FTSCSRLY", this);
                manager.AddClientMessageCapability(0xFC000100, "TGHT", "FTCCSRST");
                Calls.Add("RegisterCapabilities");
            }
            /// <summary>
            /// Reports whether the core enabled each code after matching the server's list; both
            /// should be True when the server announces the same two.
            /// </summary>
            public void CheckStatus(ICapabilityTester tester) => Calls.Add($"CheckStatus {tester.IsEnabled(0xFC000101)} {tester.IsEnabled(0xFC000100)}");
            /// <summary>
            /// Reads exactly one body byte, so a message made of the code plus one byte is fully
            /// consumed here.
            /// </summary>
            public async Task HandleMessage(uint code, IViewerCoreBinaryReader input) => Calls.Add($"Message {code:X} {await input.ReadByteAsync()}");
        }

        [Fact]
        public void Extensions_are_hooked_up_and_get_their_messages()
        {
            using (var server = new ScriptedServer())
            using (var core = ViewerCoreFactory.Create())
            {
                var extension = new Extension();
                core.RegisterExtension(extension);
                Assert.Same(extension, core.RegisteredExtensions.Single());
                // One server message and one client message are announced, no encodings.
                var lists = new byte[] { 0, 1, 0, 1, 0, 0, 0, 0 }
                    .Concat(ScriptedServer.U32(0xFC000101)).Concat(Encoding.ASCII.GetBytes("TGHTFTSCSRLY"))
                    .Concat(ScriptedServer.U32(0xFC000100)).Concat(Encoding.ASCII.GetBytes("TGHTFTCCSRST")).ToArray();
                // The list starts with three 16-bit big-endian counts and two bytes of padding.
                // Each capability's code, vendor and name follow, and they must equal what the
                // extension registered.
                server.Connect(core, 4, 4, lists);
                // Take(3) blocks until the first three calls arrive. The expected order shows the
                // writer and the registration both come before the status check.
                Assert.Equal(new[] { "SetOutput", "RegisterCapabilities", "CheckStatus True True" }, extension.Calls.GetConsumingEnumerable().Take(3));
                // The first four bytes form the code 0xFC000101, and 42 is the single body byte
                // the handler reads.
                server.Write(0xFC, 0x00, 0x01, 0x01, 42);
                Assert.True(extension.Calls.TryTake(out var call, 5000));
                Assert.Equal("Message FC000101 42", call);

                // Writing through the output the core handed over sends the client message code
                // back to the server, whose four bytes are then compared.
                extension.Output.WriteMessage(m => m.AddValue(0xFC000100u)).Wait();
                server.ReadMessage(3);
                Assert.Equal(ScriptedServer.U32(0xFC000100), server.Read(4));
            }
        }
    }
}

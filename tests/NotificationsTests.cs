/*
 * Checks that a send to the signed-in user reaches SpacesLib's notification connection and raises
 * SpaceEventReceived with EVENT_SEND_DIRECT as its sender. The test connects and signs in as Bob.
 * It then waits for the channel subscription, and has Alice send a space to Bob through the server
 * API.
 */
using System;
using System.Threading.Tasks;
using SpacesLib;
using Xunit;

namespace Express.Tests
{
    public class NotificationsTests : ServerTest
    {
        [Fact]
        public async Task SendToTheSignedInUserRaisesSendDirect()
        {
            var received = new TaskCompletionSource<object>();
            // The handler passes the event's sender object out, and the test compares it with
            // EVENT_SEND_DIRECT.
            EventHandler<EventArgs> handler = (sender, e) => received.TrySetResult(sender);
            Notifications.SpaceEventReceived += handler;
            try
            {
                await TestServer.StartAsync();
                Notifications.Connect();
                await TestServer.SignInAsync(Bob);
                await WaitForSubscriptionAsync();

                // The sender signs in through the server's API, leaving SpacesLib's session alone.
                string alice = (string)TestServer.Call("POST", "/v3/auth/login", new { email = Alice, password = TestServer.Password, requestToken = "default" }, "")["sessionId"];
                string spaceId = TestServer.CreateSpace("for bob", alice);
                TestServer.Call("POST", "/v1/spaces/" + spaceId + "/send", new { emails = new[] { Bob }, subject = "hi", shareType = "FORM_SEND" }, alice);

                // WhenAny with a 10-second delay bounds the wait. If the delay wins, this assert
                // fails instead of the test hanging.
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                Assert.Equal(Notifications.EVENT_SEND_DIRECT, await received.Task);
            }
            finally
            {
                // Disconnected while signed in, as App does on exit.
                Notifications.SpaceEventReceived -= handler;
                Notifications.captureEvent = null;
                Notifications.Disconnect();
            }
        }

        private static async Task WaitForSubscriptionAsync()
        {
            // Polls every 100 ms, at most 100 times (about 10 seconds), until the last captured
            // event is the subscription success. It returns either way, and the assert on the send
            // then shows any failure.
            for (int i = 0; i < 100 && Notifications.captureEvent != "pusher_internal:subscription_succeeded"; i++)
            {
                await Task.Delay(100);
            }
        }
    }
}

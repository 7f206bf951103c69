/*
 * End-to-end tests that log in through IntegrationApi, start RabbitMQHandler listening on the
 * returned broker details, publish phone events to the exchange and read the light from console
 * lines. The constructor resets the shared registry values and the static IsStatic flag, then
 * redirects Console.Out into a blocking queue. Dispose cancels the listener, waits for it and
 * restores the console. The tests share one registry key, the console and a static flag, so
 * parallel runs are turned off.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BusyLightApplication.Models;
using BusyLightApplication.Utillies;
using Microsoft.Win32;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusyLightApplication.Tests
{
    // Runs against the RabbitMQ broker and the integration API stand-in that the README's test command starts,
    // and reads the light from the lines that the Busylight stand-in writes to the console.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// These must match a user in the integration API's users.json; EmployeeId is the id that
        /// login stores and that events are matched against.
        /// </summary>
        private const string Username = "anna@brinotra.example";
        private const string Password = "Sommer-2026";
        private const string Oid = "6d1f3a52-8c47-4e2b-9f0d-1a2b3c4d5e01";
        private const int EmployeeId = 1001;
        /// <summary>
        /// These are the exact lines a steady light writes; below, status 1 expects Red, status 0
        /// expects Green, and DnD expects full white.
        /// </summary>
        private const string Red = "Busylight: steady red 100 green 0 blue 0";
        private const string Green = "Busylight: steady red 0 green 100 blue 0";
        private const string DnD = "Busylight: steady red 100 green 100 blue 100";

        private readonly RegistryKey key = RegistryKeyUtility.SetRegistryKey();
        private readonly LightLog lights = new LightLog();
        /// <summary>
        /// Kept so Dispose can put the real console back after LightLog has replaced it.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly CancellationTokenSource listening = new CancellationTokenSource();
        /// <summary>
        /// Starts completed so that Dispose's Wait returns at once in tests that never call Listen.
        /// </summary>
        private Task listener = Task.CompletedTask;

        public JobTests()
        {
            // Resets values an earlier test may have changed, so that no test can pass on a
            // leftover employeeId or status mode.
            key.SetValue("apiBase", "http://localhost:5000");
            key.SetValue("staticStatus", "Automatic");
            key.DeleteValue("employeeId", false);
            // SetByHand_StatusEventsChangeNoLight sets this static to true, so each test starts
            // from false.
            RabbitMQHandler.IsStatic = false;
            // From here on, each WriteLine on the console lands in lights.Lines for NextLight.
            Console.SetOut(lights);
        }

        public void Dispose()
        {
            listening.Cancel();
            // Gives the listener up to 10 seconds to see the cancellation, so that it doesn't
            // write into the next test's log.
            listener.Wait(TimeSpan.FromSeconds(10));
            RabbitMQHandler.IsStatic = false;
            Console.SetOut(console);
        }

        [Fact]
        public void PasswordLogin_GetsBrokerAndStoresSession_WrongPasswordGetsNull()
        {
            var integrationApi = new IntegrationApi();
            Assert.Null(integrationApi.Login(Username, "forkert"));

            var broker = integrationApi.Login(Username, Password);

            Assert.Equal(5672, broker.EventPort);
            Assert.False(string.IsNullOrEmpty(key.GetValue("accessToken").ToString()));
            Assert.Equal(EmployeeId.ToString(), key.GetValue("employeeId").ToString());
            var storedPassword = key.GetValue("password").ToString();
            // The stored value differs from the plain password but still round-trips through a new
            // AesEncryptionUtility, which reads the same registry key.
            Assert.NotEqual(Password, storedPassword);
            Assert.Equal(Password, new AesEncryptionUtility().DecryptPassword(storedPassword));
            // The key beside the password is stored protected, so the registry's values alone don't decrypt it.
            var storedKey = Convert.FromBase64String(key.GetValue("aesKey").ToString());
            var data = Convert.FromBase64String(storedPassword);
            // This uses the layout that DecryptPassword reads (16 IV bytes, then the ciphertext),
            // but with the stored key bytes used raw, and the call must throw.
            Assert.ThrowsAny<CryptographicException>(() => Aes.Create().CreateDecryptor(storedKey, data.Take(16).ToArray()).TransformFinalBlock(data, 16, data.Length - 16));
        }

        [Fact]
        public void MicrosoftLogin_GetsBrokerByObjectId_UnknownIdGetsNull()
        {
            var integrationApi = new IntegrationApi();
            // A fresh GUID matches no user's Oid, so the call returns null.
            Assert.Null(integrationApi.AdLogin(Guid.NewGuid().ToString()));

            Assert.NotNull(integrationApi.AdLogin(Oid));
            Assert.Equal(EmployeeId.ToString(), key.GetValue("employeeId").ToString());
        }

        [Fact]
        public void StatusEvents_SetTheLightForThisEmployeeOnly()
        {
            var broker = Listen(new IntegrationApi().AdLogin(Oid));

            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 1 });
            Assert.Equal(Red, NextLight());
            // If this other employee's event changed the light, the next line would be Red again,
            // not Green.
            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId + 1, Status = 1 });
            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 0 });
            Assert.Equal(Green, NextLight());
        }

        [Fact]
        public void DoNotDisturb_HoldsTheLightUntilCleared_ThenShowsLastStatus()
        {
            var broker = Listen(new IntegrationApi().Login(Username, Password));

            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 1 });
            Assert.Equal(Red, NextLight());
            Publish(broker, "user.dnd", new EmployeeDndStatus { ContactId = EmployeeId.ToString(), DnDStatus = true });
            Assert.Equal(DnD, NextLight());
            // Clearing DnD must bring back Red, so the status 0 sent while DnD is on writes no
            // line.
            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 0 });
            Publish(broker, "user.dnd", new EmployeeDndStatus { ContactId = EmployeeId.ToString(), DnDStatus = false });
            Assert.Equal(Red, NextLight());
        }

        [Fact]
        public void Ringing_AlertsWithTheChosenVolume()
        {
            // Set before listening; the alert line below must carry this volume.
            key.SetValue("busyLightVolume", "High");
            var broker = Listen(new IntegrationApi().Login(Username, Password));

            // Status 8 is expected to give a blue alert with the LiftOff sound.
            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 8 });

            Assert.Equal("Busylight: alert red 0 green 0 blue 100, sound LiftOff at High", NextLight());
        }

        [Fact]
        public void SetByHand_StatusEventsChangeNoLight()
        {
            var broker = Listen(new IntegrationApi().Login(Username, Password));
            RabbitMQHandler.IsStatic = true;
            // Blanking status lets the wait below tell when the handler has recorded this event.
            key.SetValue("status", "");

            Publish(broker, "phone.status", new EmployeeStatusChangeEvent { EmployeeId = EmployeeId, Status = 1 });

            // The handler has to write Busy to the registry first, which proves the event was
            // handled; only then does the one-second check for no light mean anything.
            SpinWait.SpinUntil(() => key.GetValue("status").ToString() == "Busy", TimeSpan.FromSeconds(10));
            Assert.Equal("Busy", key.GetValue("status").ToString());
            Assert.Null(NextLight(TimeSpan.FromSeconds(1)));
        }

        // As MainWindow.LoginSuccess does: EventUser is the queue.
        private RabbitMQModel Listen(RabbitMQModel broker)
        {
            var rabbitMQHandler = new RabbitMQHandler();
            // Runs on a pool thread until listening is cancelled and is kept in the field so that
            // Dispose can wait for it.
            listener = Task.Run(() => rabbitMQHandler.Listen(broker.EventUser, broker.EventPassword, broker.EventSource, broker.EventPort,
                broker.EventVHost, broker.EventUser, broker.ExchangeTopic, listening.Token));
            return broker;
        }

        // As the phone system does.
        private static void Publish(RabbitMQModel broker, string routingKey, object message)
        {
            // Uses the credentials from login and opens one connection per message.
            var factory = new ConnectionFactory
            {
                UserName = broker.EventUser,
                Password = broker.EventPassword,
                HostName = broker.EventSource,
                Port = broker.EventPort,
                VirtualHost = broker.EventVHost
            };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // The body is the event object as JSON, published on the topic exchange under the
                // given routing key.
                channel.BasicPublish(broker.ExchangeTopic, routingKey, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
            }
        }

        private string NextLight(TimeSpan? timeout = null)
        {
            // On timeout TryTake leaves line null, so the caller gets null, as the SetByHand test
            // expects.
            lights.Lines.TryTake(out var line, timeout ?? TimeSpan.FromSeconds(10));
            return line;
        }

        private class LightLog : TextWriter
        {
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public override Encoding Encoding => Encoding.UTF8;

            public override void WriteLine(string value)
            {
                // Each line the light writes becomes one item, and NextLight blocks on these items
                // until the listener thread adds one.
                Lines.Add(value);
            }
        }
    }
}

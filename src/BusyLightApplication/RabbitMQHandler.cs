/*
 * Consumes AMQP messages about an employee's status and DND state, maps them to a BusyLightStatus,
 * and drives a light through BusyLightApi, also reacting to Windows session lock and unlock.
 * Listen opens the connection, subscribes HandleMessage, sets the initial status, hooks
 * SessionSwitch and then blocks until cancellation. HandleMessage and the session handler share
 * dnD, busyState and loggedOut, plus the static status, IsStatic and ringingVolume. While DND is
 * on, employee events and session switches leave the light alone. SetStatus writes every status to
 * the registry but changes the light only when IsStatic is false.
 */
using System;
using System.Text;
using System.Threading;
using Busylight;
using BusyLightApplication.Models;
using BusyLightApplication.Utillies;
using Microsoft.Win32;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace BusyLightApplication
{
    public class RabbitMQHandler
    {
        public enum BusyLightStatus
        {
            Dnd = 1,
            Busy = 2,
            Available = 3,
            Ringing = 4,
            Off = 5,
            Away = 6,
            RingingWithSound = 7
        }

        private readonly BusyLightApi busyLightApi;
        /// <summary>
        /// Set only by DND messages; while true, employee events are discarded and session switches
        /// do nothing.
        /// </summary>
        private bool dnD;
        /// <summary>
        /// True after a lock, false after an unlock outside DND; makes employee status 0 show Away
        /// instead of Available.
        /// </summary>
        private bool loggedOut;
        /// <summary>
        /// Reflects the last employee status 0 or 1; lock, unlock and DND-off use it to pick Busy
        /// over Away or Available.
        /// </summary>
        private bool busyState;
        private RegistryKey key;

        /// <summary>
        /// When true, SetStatus only records the status in the registry and leaves the light as it
        /// is.
        /// </summary>
        public static bool IsStatic;
        public static BusyLightStatus status;
        /// <summary>
        /// Read only for RingingWithSound; HandleMessage sets it from the registry before choosing
        /// that status.
        /// </summary>
        public static BusylightVolume ringingVolume;


        public RabbitMQHandler()
        {
            busyLightApi = new BusyLightApi();
            key = RegistryKeyUtility.SetRegistryKey();
        }

        public void Listen(string username, string password, string hostName, int port, string virtualHost, string queueName,
            string exchangeTopic, CancellationToken cancellationToken)
        {
            var factory = new ConnectionFactory
            {
                UserName = username,
                Password = password,
                HostName = hostName,
                Port = port,
                VirtualHost = virtualHost
            };

            // Connection errors thrown here are outside the try below and propagate to the caller.
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                try
                {
                    EventingBasicConsumer consumer = new EventingBasicConsumer(channel);
                    consumer.Received += HandleMessage;

                    // autoAck is true, so each message is acknowledged on delivery and is not
                    // redelivered if HandleMessage fails.
                    channel.BasicConsume(queueName, true, consumer);
                    status = BusyLightStatus.Available;
                    // status becomes Available either way, but the light is set only when the
                    // registry value staticStatus is exactly "0".
                    var value = key.GetValue("staticStatus");
                    if (value != null && value.ToString() == "0")
                    {
                        SetStatus(status);
                    }

                    busyState = false;
                    
                    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;

                    // WaitOne blocks the thread until the token is cancelled; closing the
                    // connection makes IsOpen false, ending the loop so the using blocks dispose
                    // channel and connection.
                    while (connection.IsOpen)
                    {
                        cancellationToken.WaitHandle.WaitOne();
                        if (cancellationToken.IsCancellationRequested)
                        {
                            connection.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are written to the console rather than rethrown.
                    Console.WriteLine(e.Message);
                }
            }
        }

        public void SetStatus(BusyLightStatus busylightStatus)
        {
            // The status is recorded even when IsStatic stops the light from changing.
            key.SetValue("status", busylightStatus);
            if (!IsStatic)
            {
                switch (busylightStatus)
                {
                    case BusyLightStatus.Dnd:
                        busyLightApi.SetDnD();
                        break;
                    case BusyLightStatus.Busy:
                        busyLightApi.SetBusy();
                        break;
                    case BusyLightStatus.Available:
                        busyLightApi.SetAvailable();
                        break;
                    case BusyLightStatus.Ringing:
                        busyLightApi.SetRinging();
                        break;
                    case BusyLightStatus.Off:
                        busyLightApi.SetOff();
                        break;
                    case BusyLightStatus.Away:
                        busyLightApi.SetAway();
                        break;
                    case BusyLightStatus.RingingWithSound:
                        busyLightApi.SetRingingWithSound(ringingVolume);
                        break;
                }
            }
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // A lock during DND is ignored; otherwise busyState picks the colour, e.g. busyState
            // false gives Away.
            if (e.Reason == SessionSwitchReason.SessionLock && !dnD)
            {
                if (busyState)
                {
                    status = BusyLightStatus.Busy;
                }
                else
                {
                    status = BusyLightStatus.Away;
                }
                SetStatus(status);
                loggedOut = true;
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                // Returning here leaves loggedOut true, so it is cleared only by a later unlock
                // outside DND.
                if (dnD) return;
                loggedOut = false;
                if (busyState)
                {
                    status = BusyLightStatus.Busy;
                }
                else
                {
                    status = BusyLightStatus.Available;
                }
                SetStatus(status);
            }
        }

        private void HandleMessage(object ch, BasicDeliverEventArgs deliverEvent)
        {
            try
            {
                // ToLower makes the match case-insensitive; any routing key without "dnd" is
                // parsed as an employee status event.
                if (deliverEvent.RoutingKey.ToLower().Contains("dnd"))
                {
                    var dndStatus = JsonConvert.DeserializeObject<EmployeeDndStatus>(Encoding.UTF8.GetString(deliverEvent.Body.ToArray()));
                    // Only messages for the employeeId stored at login apply; a missing employeeId
                    // makes ToString throw, and the catch below logs it.
                    if(string.Equals(dndStatus.ContactId, key.GetValue("employeeId").ToString()))
                    {
                        dnD = dndStatus.DnDStatus;
                        if (dndStatus.DnDStatus)
                        {
                            status = BusyLightStatus.Dnd;
                        }
                        else
                        {
                            if (busyState)
                            {
                                status = BusyLightStatus.Busy;
                            }
                            else
                            {
                                status = BusyLightStatus.Available;
                            }
                        }

                        SetStatus(status);
                    }
                }
                else
                {
                    // busyState is not updated during DND because these events are dropped before
                    // parsing.
                    if(dnD) return;
                    var employeeEvent = JsonConvert.DeserializeObject<EmployeeStatusChangeEvent>(Encoding.UTF8.GetString(deliverEvent.Body.ToArray()));
                    // int.Parse throws on a non-numeric stored employeeId; the catch below logs
                    // it.
                    if (employeeEvent.EmployeeId == int.Parse(key.GetValue("employeeId").ToString()))
                    {
                        // Only codes 0, 1 and 8 change status; any other code makes SetStatus
                        // re-apply the previous status.
                        switch (employeeEvent.Status)
                        {
                            case 0:
                                busyState = false;
                                if (loggedOut) 
                                {
                                    status = BusyLightStatus.Away;
                                }
                                else
                                {
                                    status = BusyLightStatus.Available;
                                }
                                break;
                            case 1:
                                busyState = true;
                                status = BusyLightStatus.Busy;
                                break;
                            case 8:
                                // If busyLightVolume doesn't parse as a BusylightVolume, status
                                // stays as it was; if the value is missing, ToString throws and
                                // the catch logs it.
                                if (Enum.TryParse(key.GetValue("busyLightVolume").ToString(), out BusylightVolume volume))
                                {
                                    status = BusyLightStatus.RingingWithSound;
                                    ringingVolume = volume;
                                }
                                break;
                        }
                        SetStatus(status);
                    }
                }
            }
            catch (Exception e)
            {
                // Because the message was already acknowledged, a failed message is only logged
                // and then lost.
                Console.WriteLine(e.Message);
            }
        }
    }
}

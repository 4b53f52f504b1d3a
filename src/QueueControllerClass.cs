/*
 * Exposes the queue contract to COM clients by forwarding every member except LogString to a .NET
 * remoting proxy of the queue controller service. The constructor reads the server name and port
 * from the registry, resolves the host to an address, builds a tcp URL and obtains the proxy,
 * logging each step through LibraryTracing. LogString bypasses the proxy and writes to
 * ScriptingTracing instead. Each tracing class configures its own SmartInspect instance in its
 * static constructor, then re-reads a shared Tracing registry key every two seconds and reapplies
 * settings only when a value changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using SwyxQueueLibrary;
using Microsoft.Win32;
using System.IO;
using System.Collections;
using System.Reflection;

using System.Drawing;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Net;

namespace SwyxQueueLibrary
{
    /// <summary>
    /// The fixed class GUID and ProgId let COM clients create this class by name.
    /// </summary>
    [Guid("55230160-BFF2-4c36-8219-0B078CCC97F3"), 
     ComVisible(true), 
     ProgId("SwyxQueueController.QueueControllerClass")]
    public class QueueControllerClass : IQueueController
    {
        /// <summary>
        /// Set once in the constructor and left null if construction failed; every member except
        /// LogString dereferences it.
        /// </summary>
        SwyxQueueController.QueueControllerInterface RemoteObject;

        /// <summary>
        /// Construction never throws: any failure is written to the trace and the Windows event
        /// log, so a COM client still gets an object.
        /// </summary>
        public QueueControllerClass()
        {
            // First use of LibraryTracing runs its static constructor, so tracing is configured
            // before this entry is written.
            LibraryTracing.LibrarySession.EnterProcess(Gurock.SmartInspect.Level.Verbose, "QueueLibrary::QueueControllerClass:Constructor");

            LibraryTracing.LibrarySession.LogMessage("QueueLibrary::QueueControllerClass:Constructor:Creating remoting client");
            
            try
            {
                // Opened writable because the values are written back below; a missing key yields
                // null and the defaults stay in force.
                RegistryKey RK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for SwyxWare", true);

                string RemoteAddress = string.Empty;
                string QueueControllerServer = "localhost";
                string HostAddress = "127.0.0.1";
                // Defaults used when the key or a value is absent; HostAddress is always replaced
                // after a successful lookup.
                int ServicePort = 59988;

                if (RK != null)
                {
                    // GetValue returns the fallback for a missing value; ToString then Parse
                    // accepts a DWord or a numeric string, while a non-numeric string throws into
                    // the catch.
                    QueueControllerServer = RK.GetValue("QueueControllerServer", QueueControllerServer).ToString();
                    ServicePort = Int32.Parse(RK.GetValue("ServicePort", ServicePort).ToString());

                    // Writing the values back persists the defaults, so after the first run both
                    // entries exist even if they were missing.
                    RK.SetValue("QueueControllerServer", QueueControllerServer, RegistryValueKind.String);
                    RK.SetValue("ServicePort", ServicePort, RegistryValueKind.DWord);
                    RK.Close();
                }

                // The literal "localhost" is swapped for this machine's host name, so the lookup
                // returns an address registered for the machine's name.
                QueueControllerServer = (QueueControllerServer == "localhost") ? Dns.GetHostName() : QueueControllerServer;
                // Takes the first address in resolver order, which may be IPv4 or IPv6; an empty
                // result throws and is caught below.
                HostAddress = Dns.GetHostAddresses(QueueControllerServer)[0].ToString();
                RemoteAddress = string.Format("tcp://{0}:{1}/QueueControllerRemotingService", HostAddress.Contains(":") ? "[" + HostAddress + "]" : HostAddress, ServicePort);
                
                LibraryTracing.LibrarySession.LogString(Gurock.SmartInspect.Level.Message, "QueueLibrary::QueueControllerClass:Constructor:HostName", QueueControllerServer);
                LibraryTracing.LibrarySession.LogString(Gurock.SmartInspect.Level.Message, "QueueLibrary::QueueControllerClass:Constructor:HostAddress", HostAddress);
                LibraryTracing.LibrarySession.LogInt(Gurock.SmartInspect.Level.Message, "QueueLibrary::QueueControllerClass:Constructor:Port", ServicePort);
                LibraryTracing.LibrarySession.LogString(Gurock.SmartInspect.Level.Message, "QueueLibrary::QueueControllerClass:Constructor:Address", RemoteAddress);

                // Activator.GetObject only builds a proxy, so an unreachable server shows up as an
                // exception on the first forwarded call, not here.
                this.RemoteObject = (SwyxQueueController.QueueControllerInterface)Activator.GetObject(typeof(SwyxQueueController.QueueControllerInterface), RemoteAddress);

                LibraryTracing.LibrarySession.LogObject(Gurock.SmartInspect.Level.Message, "QueueLibrary::QueueControllerClass:Constructor:Remoting client created", RemoteObject);
            }
            catch (Exception E)
            {
                LibraryTracing.LibrarySession.LogException("QueueLibrary::QueueControllerClass:Constructor", E);
                EventLog.WriteEntry("valdaNo Call Queue Controller for SwyxWare", E.ToString(), EventLogEntryType.Error);
            }

            LibraryTracing.LibrarySession.LeaveProcess(Gurock.SmartInspect.Level.Verbose, "QueueLibrary::QueueControllerClass:Constructor");
        }

        /// <summary>
        /// Only drops the proxy reference; no channel is closed and no server call is made.
        /// </summary>
        ~QueueControllerClass()
        {
            LibraryTracing.LibrarySession.EnterMethod(Gurock.SmartInspect.Level.Verbose, "QueueLibrary::QueueControllerClass:Destructor");

            this.RemoteObject = null;

            LibraryTracing.LibrarySession.LeaveMethod(Gurock.SmartInspect.Level.Verbose, "QueueLibrary::QueueControllerClass:Destructor");
        }

        /// <summary>
        /// Always returns 0; a remoting failure surfaces as an exception rather than as a status
        /// code.
        /// </summary>
        public int GetLicense(ref string License)
        {
            License = this.RemoteObject.GetLicense();

            return 0;
        }

        public int GetVersion(ref string Version)
        {
            Version = this.RemoteObject.GetVersion();

            return 0;
        }

        #region Queue management
        /// <summary>
        /// The queue management methods pass the server's int status back unchanged.
        /// </summary>
        public int CreateQueue(string QueueID, string QueueName, int QueueSize)
        {
            return this.RemoteObject.CreateQueue(QueueID, QueueName, QueueSize);
        }

        public int DeleteQueue(string QueueID)
        {
            return this.RemoteObject.DeleteQueue(QueueID);
        }

        public int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            return this.RemoteObject.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref ActQueueSize);
        }

        public int SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
        {
            return this.RemoteObject.SetQueueAttributes(QueueID, QueueName, QueueSize);
        }
        #endregion

        #region Call management
        public int AddCallToQueue(string QueueID, string CallID, int Position)
        {
            return this.RemoteObject.AddCallToQueue(QueueID, CallID, Position);
        }

        /// <summary>
        /// Forwards to the server's AddCallToQueue overload that takes the parameter array, rather
        /// than to a separate Ex method.
        /// </summary>
        public int AddCallToQueueEx(string QueueID, string CallID, int Position, object[,] Parameters)
        {
            return this.RemoteObject.AddCallToQueue(QueueID, CallID, Position, Parameters);
        }

        public int RemoveCallFromQueue(string QueueID, string CallID)
        {
            return this.RemoteObject.RemoveCallFromQueue(QueueID, CallID);
        }

        /// <summary>
        /// Returns 0 whatever the server does with the name; the server's result, possibly
        /// DefaultValue, is placed in PropertyValue.
        /// </summary>
        public int GetCallProperty(string QueueID, string CallID, string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            PropertyValue = this.RemoteObject.GetCallProperty(QueueID, CallID, PropertyName, DefaultValue);

            return 0;
        }

        public int SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue)
        {
            return this.RemoteObject.SetCallProperty(QueueID, CallID, PropertyName, PropertyValue);
        }
        #endregion

        #region Queue properties
        /// <summary>
        /// Same pattern as GetCallProperty, scoped to a queue instead of a call.
        /// </summary>
        public int GetQueueProperty(string QueueID, string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            PropertyValue = this.RemoteObject.GetQueueProperty(QueueID, PropertyName, DefaultValue);

            return 0;
        }

        public int SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
        {
            return this.RemoteObject.SetQueueProperty(QueueID, PropertyName, PropertyValue);
        }
        #endregion

        #region Misc functions
        /// <summary>
        /// Same pattern again at global scope; only SetGlobalProperty relays a server status.
        /// </summary>
        public int GetGlobalProperty(string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            PropertyValue = this.RemoteObject.GetGlobalProperty(PropertyName, DefaultValue);

            return 0;
        }

        public int SetGlobalProperty(string PropertyName, object PropertyValue)
        {
            return this.RemoteObject.SetGlobalProperty(PropertyName, PropertyValue);
        }
        #endregion

        #region Additional methods
        /// <summary>
        /// Adding and removing share one server call: adding passes 0 as the minimum, MaxMembers as
        /// the maximum and false for the flag.
        /// </summary>
        public int AddUserToGroup(string UserName, string GroupName, int MaxMembers, int Logging)
        {
            return this.RemoteObject.AddRemoveUserToOrFromGroup(UserName, GroupName, 0, MaxMembers, false, Logging);
        }

        /// <summary>
        /// Removal passes MinMembers as the minimum, 0 as the maximum and true for the flag.
        /// </summary>
        public int RemoveUserFromGroup(string UserName, string GroupName, int MinMembers, int Logging)
        {
            return this.RemoteObject.AddRemoveUserToOrFromGroup(UserName, GroupName, MinMembers, 0, true, Logging);
        }

        /// <summary>
        /// Works without the proxy, so it still logs when the remoting client could not be created.
        /// </summary>
        public int LogString(string CallID, string LogEntry)
        {
            // Entries starting with three spaces are shown light sky blue and all others dark
            // blue; a null LogEntry throws here.
            ScriptingTracing.ScriptingSession.Color = LogEntry.StartsWith("   ") ? Color.LightSkyBlue : Color.DarkBlue;
            // The call ID is prefixed with one space, so "abc" and "queued" become "abc queued".
            ScriptingTracing.ScriptingSession.LogMessage(CallID + " " + LogEntry);

            return 0;
        }

        public int SendMessage(string Message, string UserName)
        {
            return this.RemoteObject.SendMessage(Message, UserName);
        }
        #endregion
    }

    /// <summary>
    /// Owns the SmartInspect instance behind LogString, writing through the "Scripting" session.
    /// </summary>
    public static class ScriptingTracing
    {
        static readonly Gurock.SmartInspect.SmartInspect ScriptingInspector = new Gurock.SmartInspect.SmartInspect("valdaNo Call Queue Controller for SwyxWare");
        public static Gurock.SmartInspect.Session ScriptingSession = ScriptingInspector.AddSession("Scripting");

        /// <summary>
        /// Cached settings start empty, so the first InitTracing call always differs from them and
        /// applies the configuration.
        /// </summary>
        static string TracingScripting = string.Empty;
        static string TracingPipe = string.Empty;
        static string TracingFile = string.Empty;
        static string TracingLevel = string.Empty;

        /// <summary>
        /// Interval is in milliseconds, so settings are re-read every two seconds.
        /// </summary>
        static readonly System.Timers.Timer TracingTimer = new System.Timers.Timer() { Interval = 2000 };

        /// <summary>
        /// The field initializers have already created the session, so its configuration is applied
        /// after creation and again on every change.
        /// </summary>
        static ScriptingTracing()
        {
            InitTracing();

            TracingTimer.Elapsed += TracingTimer_Timer;
            TracingTimer.Start();
        }

        static void TracingTimer_Timer(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping first keeps a slow registry read from letting timer runs pile up; the timer
            // restarts only after the reload.
            TracingTimer.Stop();

            InitTracing();

            TracingTimer.Start();
        }

        static void InitTracing()
        {
            // Defaults apply when the Tracing key is missing: scripting tracing on, no tcp output,
            // file output on, level "4".
            string RegistryScripting = "1";
            string RegistryPipe = "0";
            string RegistryFile = "1";
            string RegistryLevel = "4";

            try
            {
                RegistryKey RK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for SwyxWare\\Tracing", true);

                if (RK != null)
                {
                    RegistryScripting = RK.GetValue("QueueScripting", "1").ToString();
                    RegistryPipe = RK.GetValue("LogPipe", "0").ToString();
                    RegistryFile = RK.GetValue("LogFile", "1").ToString();
                    RegistryLevel = RK.GetValue("LogLevel", "4").ToString();
                }

                // Reconfigures only on a change, so an unchanged registry costs a read and four
                // comparisons per tick.
                if (RegistryScripting != TracingScripting || RegistryPipe != TracingPipe || RegistryFile != TracingFile || RegistryLevel != TracingLevel)
                {
                    // Cached values are updated before the settings are applied, so a failure
                    // later in this block is not repeated until a registry value changes.
                    TracingScripting = RegistryScripting;
                    TracingPipe = RegistryPipe;
                    TracingFile = RegistryFile;
                    TracingLevel = RegistryLevel;

                    if (RK != null)
                    {
                        // Values are written back as DWords, so defaults become real entries and
                        // string values are stored as numbers.
                        RK.SetValue("QueueScripting", TracingScripting, RegistryValueKind.DWord);
                        RK.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
                        RK.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
                        RK.SetValue("LogLevel", TracingLevel, RegistryValueKind.DWord);
                    }

                    if (TracingScripting == "1")
                    {
                        // Pipe only selects tcp, file only selects the file, both select both;
                        // with both "0" Connections keeps whatever it held before.
                        if (TracingPipe == "1" && TracingFile == "0")
                            ScriptingInspector.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        else if (TracingPipe == "0" && TracingFile == "1")
                            ScriptingInspector.Connections = "file(filename=" + Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, @"Traces\SwyxQueueScripting.sil") + ", maxparts=10, maxsize=20480, append=true)";
                        else if (TracingPipe == "1" && TracingFile == "1")
                            ScriptingInspector.Connections = "file(filename=" + Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, @"Traces\SwyxQueueScripting.sil") + ", maxparts=10, maxsize=20480, append=true), tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";

                        ScriptingInspector.AppName = "valdaNo Call Queue Controller for SwyxWare";
                        ScriptingInspector.DefaultLevel = Gurock.SmartInspect.Level.Debug;

                        // "0" through "6" map from Control up to Debug; any other value leaves the
                        // previous Level in place.
                        switch (TracingLevel)
                        {
                            case "0": ScriptingInspector.Level = Gurock.SmartInspect.Level.Control; break;
                            case "1": ScriptingInspector.Level = Gurock.SmartInspect.Level.Fatal; break;
                            case "2": ScriptingInspector.Level = Gurock.SmartInspect.Level.Error; break;
                            case "3": ScriptingInspector.Level = Gurock.SmartInspect.Level.Warning; break;
                            case "4": ScriptingInspector.Level = Gurock.SmartInspect.Level.Message; break;
                            case "5": ScriptingInspector.Level = Gurock.SmartInspect.Level.Verbose; break;
                            case "6": ScriptingInspector.Level = Gurock.SmartInspect.Level.Debug; break;
                        }

                        ScriptingInspector.Enabled = true;
                    }
                    else
                        ScriptingInspector.Enabled = false;
                }

                if (RK != null)
                    RK.Close();
            }
            catch (Exception E)
            {
                // On failure the exception goes to SmartInspect's default instance over tcp and to
                // the Windows event log, since this instance may not be configured.
                Gurock.SmartInspect.SiAuto.Si.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                Gurock.SmartInspect.SiAuto.Main.LogException("QueueScripting::Tracing:Constructor", E);
                EventLog.WriteEntry("valdaNo Call Queue Controller for SwyxWare", E.ToString(), EventLogEntryType.Error);
            }
        }
    }

    /// <summary>
    /// Mirrors ScriptingTracing for the "Library" session used by QueueControllerClass, enabled by
    /// the QueueLibrary value and writing its own file; LogPipe, LogFile and LogLevel are shared
    /// with ScriptingTracing, so one change reconfigures both within two seconds.
    /// </summary>
    public static class LibraryTracing
    {
        static readonly Gurock.SmartInspect.SmartInspect LibraryInspector = new Gurock.SmartInspect.SmartInspect("valdaNo Call Queue Controller for SwyxWare");
        public static Gurock.SmartInspect.Session LibrarySession = LibraryInspector.AddSession("Library");

        /// <summary>
        /// Empty start values force the first InitTracing run to apply settings, as in
        /// ScriptingTracing.
        /// </summary>
        static string TracingLibrary = string.Empty;
        static string TracingPipe = string.Empty;
        static string TracingFile = string.Empty;
        static string TracingLevel = string.Empty;

        /// <summary>
        /// Its own two-second timer, running independently of the scripting timer.
        /// </summary>
        static readonly System.Timers.Timer TracingTimer = new System.Timers.Timer() { Interval = 2000 };

        static LibraryTracing()
        {
            InitTracing();

            TracingTimer.Elapsed += TracingTimer_Timer;
            TracingTimer.Start();
        }

        /// <summary>
        /// Stopped during the reload and restarted afterwards so runs do not overlap.
        /// </summary>
        static void TracingTimer_Timer(object sender, System.Timers.ElapsedEventArgs e)
        {
            TracingTimer.Stop();

            InitTracing();

            TracingTimer.Start();
        }

        static void InitTracing()
        {
            // The same defaults as the scripting side, with library tracing on.
            string RegistryLibrary = "1";
            string RegistryPipe = "0";
            string RegistryFile = "1";
            string RegistryLevel = "4";

            try
            {
                RegistryKey RK = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for SwyxWare\\Tracing", true);
                
                if (RK != null)
                {
                    RegistryLibrary = RK.GetValue("QueueLibrary", "1").ToString();
                    RegistryPipe = RK.GetValue("LogPipe", "0").ToString();
                    RegistryFile = RK.GetValue("LogFile", "1").ToString();
                    RegistryLevel = RK.GetValue("LogLevel", "4").ToString();
                }

                // Applies settings only when one of the four values differs from the cached copy.
                if (RegistryLibrary != TracingLibrary || RegistryPipe != TracingPipe || RegistryFile != TracingFile || RegistryLevel != TracingLevel)
                {
                    TracingLibrary = RegistryLibrary;
                    TracingPipe = RegistryPipe;
                    TracingFile = RegistryFile;
                    TracingLevel = RegistryLevel;

                    if (RK != null)
                    {
                        // Written back as DWords so missing defaults are persisted.
                        RK.SetValue("QueueLibrary", TracingLibrary, RegistryValueKind.DWord);
                        RK.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
                        RK.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
                        RK.SetValue("LogLevel", TracingLevel, RegistryValueKind.DWord);
                    }

                    if (TracingLibrary == "1")
                    {
                        // The same pipe and file selection as ScriptingTracing; both "0" leaves
                        // Connections unchanged.
                        if (TracingPipe == "1" && TracingFile == "0")
                            LibraryInspector.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        else if (TracingPipe == "0" && TracingFile == "1")
                            LibraryInspector.Connections = "file(filename=" + Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, @"Traces\SwyxQueueLibrary.sil") + ", maxparts=10, maxsize=20480, append=true)";
                        else if (TracingPipe == "1" && TracingFile == "1")
                            LibraryInspector.Connections = "file(filename=" + Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName, @"Traces\SwyxQueueLibrary.sil") + ", maxparts=10, maxsize=20480, append=true), tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";

                        LibraryInspector.AppName = "valdaNo Call Queue Controller for SwyxWare";
                        LibraryInspector.DefaultLevel = Gurock.SmartInspect.Level.Debug;
                        // High clock resolution gives finer timestamps; only the library instance
                        // sets it.
                        LibraryInspector.Resolution = Gurock.SmartInspect.ClockResolution.High;

                        // Unknown level strings leave the previous Level in effect.
                        switch (TracingLevel)
                        {
                            case "0": LibraryInspector.Level = Gurock.SmartInspect.Level.Control; break;
                            case "1": LibraryInspector.Level = Gurock.SmartInspect.Level.Fatal; break;
                            case "2": LibraryInspector.Level = Gurock.SmartInspect.Level.Error; break;
                            case "3": LibraryInspector.Level = Gurock.SmartInspect.Level.Warning; break;
                            case "4": LibraryInspector.Level = Gurock.SmartInspect.Level.Message; break;
                            case "5": LibraryInspector.Level = Gurock.SmartInspect.Level.Verbose; break;
                            case "6": LibraryInspector.Level = Gurock.SmartInspect.Level.Debug; break;
                        }

                        LibraryInspector.Enabled = true;
                    }
                    else
                        LibraryInspector.Enabled = false;
                }

                if (RK != null)
                    RK.Close();
            }
            catch (Exception E)
            {
                // The fallback logs to SmartInspect's default instance over tcp and to the Windows
                // event log.
                Gurock.SmartInspect.SiAuto.Si.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                Gurock.SmartInspect.SiAuto.Main.LogException("QueueLibrary::Tracing:Constructor", E);
                EventLog.WriteEntry("valdaNo Call Queue Controller for SwyxWare", E.ToString(), EventLogEntryType.Error);
            }
        }
    }
}

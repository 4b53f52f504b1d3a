// Stand-in for the SmartInspect logging library, which NuGet doesn't serve: only the members that
// SwyxQueueLibrary calls. Each entry is one text line (time, level, session, colour, title, value),
// appended to the files and sent to the live viewers (tcp, port 4228) that Connections names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Gurock.SmartInspect
{
    public enum Level { Debug, Verbose, Message, Warning, Error, Fatal, Control }

    public enum ClockResolution { Standard, High }

    public class SmartInspect
    {
        public const int ViewerPort = 4228;

        readonly List<string> files = new List<string>();
        readonly Dictionary<string, StreamWriter> viewers = new Dictionary<string, StreamWriter>();

        public SmartInspect(string appName) { AppName = appName; }

        public string AppName { get; set; }
        public Level DefaultLevel { get; set; } = Level.Message;
        public Level Level { get; set; } = Level.Debug;
        public bool Enabled { get; set; }
        public ClockResolution Resolution { get; set; }

        // e.g. file(filename=C:\x.sil, append=true), tcp(host="localhost")
        public string Connections
        {
            set
            {
                lock (this)
                {
                    foreach (var viewer in viewers.Values) viewer?.Dispose();
                    files.Clear();
                    viewers.Clear();
                    // Only file and tcp entries are kept, and each needs its filename or host
                    // option or the lookup throws; SmartInspect itself falls back to defaults for
                    // both and reads a port option, which this stub ignores in favour of
                    // ViewerPort.
                    foreach (Match m in Regex.Matches(value, @"(\w+)\(([^)]*)\)"))
                    {
                        var options = new Dictionary<string, string>();
                        foreach (string option in m.Groups[2].Value.Split(','))
                        {
                            string[] pair = option.Split(new[] { '=' }, 2);
                            if (pair.Length == 2) options[pair[0].Trim()] = pair[1].Trim().Trim('"');
                        }
                        if (m.Groups[1].Value == "file")
                        {
                            files.Add(options["filename"]);
                            Directory.CreateDirectory(Path.GetDirectoryName(options["filename"]));
                        }
                        else if (m.Groups[1].Value == "tcp") viewers[options["host"]] = null;
                    }
                }
            }
        }

        public Session AddSession(string name) { return new Session(this, name); }

        internal void Write(Level level, Session session, string title, string value)
        {
            if (!Enabled || level < Level) return;
            string time = DateTime.Now.ToString(Resolution == ClockResolution.High ? "HH:mm:ss.ffffff" : "HH:mm:ss.fff");
            // A tab-separated text line, with line breaks turned into " | ", takes the place of
            // the binary log format that SmartInspect writes to files and viewers.
            string line = Regex.Replace(string.Join("\t", time, level, session.Name, session.Color.Name, title, value), @"\r?\n", " | ");
            lock (this)
            {
                foreach (string file in files)
                    File.AppendAllText(file, line + Environment.NewLine);
                foreach (string host in new List<string>(viewers.Keys))
                {
                    try
                    {
                        if (viewers[host] == null) viewers[host] = new StreamWriter(new TcpClient(host, ViewerPort).GetStream()) { AutoFlush = true };
                        viewers[host].WriteLine(line);
                    }
                    catch (Exception)
                    {
                        viewers[host]?.Dispose();
                        viewers[host] = null; // nobody listens: the entry is dropped
                    }
                }
            }
        }
    }

    public class Session
    {
        readonly SmartInspect parent;

        internal Session(SmartInspect parent, string name) { this.parent = parent; Name = name; }

        public string Name { get; }
        public Color Color { get; set; } = Color.Transparent;

        public void EnterProcess(Level level, string title) { parent.Write(level, this, "Enter process: " + title, null); }
        public void LeaveProcess(Level level, string title) { parent.Write(level, this, "Leave process: " + title, null); }
        public void EnterMethod(Level level, string title) { parent.Write(level, this, "Enter method: " + title, null); }
        public void LeaveMethod(Level level, string title) { parent.Write(level, this, "Leave method: " + title, null); }
        public void LogMessage(string title) { parent.Write(parent.DefaultLevel, this, title, null); }
        public void LogString(Level level, string title, string value) { parent.Write(level, this, title, value); }
        public void LogInt(Level level, string title, int value) { parent.Write(level, this, title, value.ToString()); }

        // Names the object's type only: a remoting proxy is not called through.
        public void LogObject(Level level, string title, object value) { parent.Write(level, this, title, value?.GetType().FullName ?? "null"); }

        public void LogException(string title, Exception e) { parent.Write(Level.Error, this, title, e.ToString()); }
    }

    public static class SiAuto
    {
        public static readonly SmartInspect Si = new SmartInspect("Auto") { Enabled = true };
        public static readonly Session Main = Si.AddSession("Main");
    }
}

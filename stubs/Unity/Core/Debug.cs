// Stands in for UnityEngine.Debug (and ILogger/LogType): messages go to the console and to a list
// (Debug.Logs) that tests can read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public partial struct Entry { public LogType Type; public string Message; public override string ToString() => Type + ": " + Message; }
        public static readonly List<Entry> Logs = new List<Entry>();
        public static bool WriteToConsole = true;

        static void Write(LogType type, object message, Object context = null)
        {
            string text = message is null ? "Null" : message.ToString();
            lock (Logs) Logs.Add(new Entry { Type = type, Message = text });
            if (WriteToConsole) (type == LogType.Log ? Console.Out : Console.Error).WriteLine("[" + type + "] " + text);
            // Exceptions get this call's stack, not the exception's, and other messages none;
            // Unity passes the exception's trace and, by default, a trace for every message.
            Application.RaiseLog(text, type == LogType.Exception ? Environment.StackTrace : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }
}

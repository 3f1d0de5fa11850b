/*
 * Starts an external server executable as a child process for the primary client, configured from
 * the injected ClientConfig and from command-line flags. Awake reads the flags before Start checks
 * runAtStart, so a flag can turn off the automatic launch. RunServer first closes processes
 * running under the server name, then starts the executable directly on Windows or through a
 * terminal running bash elsewhere. The started process is kept so OnApplicationQuit can close it.
 */
using XdeNetwork;
using System.Diagnostics;
using UnityEngine;
using Zenject;
using System.IO;
using RalmeTor.Core.Utils;
using System.Collections.Generic;
using System;
namespace RalmeTor.Core
{
  public class XdeRunServer : MonoBehaviour
  {
    private string xdeServerName = "run_server";

    [Inject]
    private ClientConfig clientSettings = null;

    private Process xdeProcess = null;

    public bool runAtStart = true;
    public bool showConsole = false;
    public bool verbose = false;
    public bool useWan = false;

    /// <summary>
    /// Matches each argument by prefix and parses the text after the first '=', so -verbose=true
    /// sets verbose; a later flag overrides an earlier one. An argument with no '=' gives IndexOf
    /// -1, so the whole argument reaches Boolean.Parse, which throws.
    /// </summary>
    private void FetchAppArgs()
    {
      var args = System.Environment.GetCommandLineArgs();
      foreach (var arg in args)
      {
        if (arg.StartsWith("-runAtStart"))
        {
          int argIdx = arg.IndexOf("=");
          runAtStart = Boolean.Parse(arg.Substring(argIdx + 1));
        }
        else if (arg.StartsWith("-showConsole"))
        {
          int argIdx = arg.IndexOf("=");
          showConsole = Boolean.Parse(arg.Substring(argIdx + 1));
        }
        else if (arg.StartsWith("-verbose"))
        {
          int argIdx = arg.IndexOf("=");
          verbose = Boolean.Parse(arg.Substring(argIdx + 1));
        }
        else if (arg.StartsWith("-useWan"))
        {
          int argIdx = arg.IndexOf("=");
          useWan = Boolean.Parse(arg.Substring(argIdx + 1));
        }
      }
    }

    void Awake()
    {
      FetchAppArgs();
    }

    void Start()
    {
      if (runAtStart)
        RunServer();
    }

    void OnApplicationQuit()
    {
      CloseXdeProcess();
    }

    public void RunServer()
    {
      // Only the primary client launches a server; other clients return without closing any
      // process.
      if (!clientSettings.desc.isPrimary)
        return;

      // Every process with the server's name is closed, not only one started here, so an earlier
      // server is stopped before the new one starts.
      CloseXdeProcesses();

      var pluginPath = Plugins.Path;
      var execExtension = Plugins.ExecutableExtension;
      var xdeServer = Path.Combine(Application.dataPath, pluginPath + xdeServerName + execExtension);
      if (!File.Exists(xdeServer))
      {
        UnityEngine.Debug.LogError("XDE server was not found at " + xdeServer);
        return;
      }

      xdeProcess = new Process();
      if (Plugins.IsWindows)
      {
        xdeProcess.StartInfo.WindowStyle = showConsole ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
        xdeProcess.StartInfo.FileName = xdeServer;
        xdeProcess.StartInfo.Arguments = GetServerSettings();
      }
      else
      {
        // Set in this process's environment before Start so the terminal and server launched below
        // can inherit it and load libraries from the plugin folder.
        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", Path.Combine(Application.dataPath, pluginPath));
        xdeProcess.StartInfo.FileName = "/usr/bin/gnome-terminal";
        string command = QuoteArgument(xdeServer) + " " + GetServerSettings() + "; sleep 10";
        // Each single quote becomes '\'' (close, escaped quote, reopen), so the whole command
        // stays one bash -c argument.
        xdeProcess.StartInfo.Arguments = "-- bash -c '" + command.Replace("'", "'\\''") + "'";
      }
      xdeProcess.Start();
    }

    /// <summary>
    /// Null becomes an empty quoted string. Off Windows, backslashes are doubled first so the
    /// escapes added afterwards are not doubled again; dollar signs and backticks are escaped so
    /// bash inside double quotes keeps them literal.
    /// </summary>
    private static string QuoteArgument(string value)
    {
      string escaped = (value ?? "").Replace("\"", "\\\"");
      if (!Plugins.IsWindows)
        escaped = (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
      return "\"" + escaped + "\"";
    }

    private string GetServerSettings()
    {
      string arguments = "";

      if (verbose)
        arguments += " -v";

      if (!useWan)
      {
        arguments += " --server_ip " + QuoteArgument(clientSettings.desc.connection.serverAddress);
        arguments += " -p " + clientSettings.desc.connection.serverPort;
        arguments += " --realm " + QuoteArgument(clientSettings.desc.connection.serverRealm);
      }
      else
      {
        arguments += " -s " + QuoteArgument(clientSettings.desc.connection.getEndpoint());
        arguments += " -l " + QuoteArgument(clientSettings.desc.connection.location);
        if (clientSettings.desc.connection.useWss && clientSettings.desc.connection.trustAllCertificates)
        {
          arguments += " --trust-certificates";
        }
      }

      arguments += " -P " + QuoteArgument(Application.dataPath + "/../.xde-persistence/");

      return arguments;
    }

    private void CloseXdeProcess()
    {
      if (xdeProcess != null && !xdeProcess.CloseMainWindow())
        xdeProcess.Kill();
    }

    private void CloseXdeProcesses()
    {
      Process[] processes = Process.GetProcessesByName(xdeServerName);
      List<Process> processList = new List<Process>(processes);
      foreach (var p in processList)
      {
        if (p != null && !p.CloseMainWindow())
          p.Kill();
      }
    }
  }
}

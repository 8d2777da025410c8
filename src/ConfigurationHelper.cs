/*
 * Reads a page path once from the running executable's own config file into a lazily created
 * singleton. Callers run Initialize before reading PagePath; any failure leaves PagePath unset.
 */
using System;
using System.Diagnostics;
using System.Configuration;

namespace Autodesk.CoordinationModelDB
{
  public class ConfigurationHelper
  {
    private static ConfigurationHelper _Instance = null;
    private bool _bInitialized = false;

    public static ConfigurationHelper Instance
    {
      get 
      {
        if (_Instance == null)
        {
          _Instance = new ConfigurationHelper();
        }
        return _Instance;
      }
    }

    public string PagePath { get; internal set; }

    private ConfigurationHelper()
    { 
    }

    public void Initialize()
    {
      if (!_bInitialized)
      {
        try
        {
          // For a process started from App.exe this opens App.exe.config beside it.
          string configFileName = Process.GetCurrentProcess().MainModule.FileName + ".config";

          ExeConfigurationFileMap map = new ExeConfigurationFileMap();
          map.ExeConfigFilename = configFileName;
          Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

          // A missing key makes the indexer yield null, so reading Value throws and the catch
          // leaves PagePath unset.
          string strPagePath = config.AppSettings.Settings["CloudCoordinationModelPagePath"].Value;

          if (!String.IsNullOrEmpty(strPagePath))
          {
            PagePath = strPagePath;
          }
        }
        catch (Exception ex) 
        {
        }
        // Set even when reading failed, so later calls never retry.
        _bInitialized = true;
      }
    }
  }
}

/*
 * Switches the WPF window hosting a RemoteDesktopControl between hardware and software rendering,
 * following GlobalControlSettings.ControlRenderMode. SetupGlobalControlSettings checks the mode
 * and a static applied flag, takes a non-blocking lock and calls GlobalControlSettingsImpl. That
 * method requires the control to be loaded, then dispatches on the mode in SetupRenderMode.
 * CpuSpecific compares a CpuId parsed from the machine's PROCESSOR_IDENTIFIER variable against
 * GlobalControlSettings.TroubledCpus. The CPU id and the window's HwndTarget are cached in static
 * fields after the first lookup and reused by later calls.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalreRo.RemoteCoreSDK.Viewer.Logging;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions
{
  public static class GlobalControlSettingsExtension
  {
    private static readonly object LockSetup = new object();
    private static CpuId _cpuId;
    /// <summary>
    /// Filled by the first successful lookup and reused for every later call, whatever visual is
    /// passed.
    /// </summary>
    private static HwndTarget _hwndTarget;
    /// <summary>
    /// Set only when GlobalControlSettingsImpl finishes without reaching its catch, so a failed
    /// attempt lets the next control try again.
    /// </summary>
    private static bool _isAlreadyApplied;

    internal static void SetupGlobalControlSettings(this RemoteDesktopControl remoteDesktopControl, ISdkLogger logger)
    {
      if (GlobalControlSettings.ControlRenderMode == ControlRenderMode.Unchanged)
      {
        logger?.Debug($"Control rendering mode is '{GlobalControlSettings.ControlRenderMode}'. Ignoring setup");
        return;
      }

      if (_isAlreadyApplied)
      {
        logger?.Debug("Control rendering mode is already applied. Ignoring setup");
        return;
      }

      bool lockTaken = false;
      try
      {
        // TryEnter without a timeout returns at once, so a call made while another thread holds
        // the lock skips setup instead of waiting.
        Monitor.TryEnter(LockSetup, ref lockTaken);
        if (lockTaken)
        {
          GlobalControlSettingsImpl(remoteDesktopControl, logger);
        }
      }
      finally
      {
        if (lockTaken)
        {
          Monitor.Exit(LockSetup);
        }
      }
    }

    private static void GlobalControlSettingsImpl(RemoteDesktopControl rdc, ISdkLogger logger)
    {
      try
      {
        // Throwing lands in the catch below and leaves _isAlreadyApplied false, so a later call on
        // a loaded control can still apply the mode.
        if(!rdc.IsLoaded) throw new ArgumentException("The RemoteDesktopControl is not loaded", nameof(rdc));
        rdc.SetupRenderMode(logger);
      }
      catch (Exception ex)
      {
        logger?.Error("Error while setup global control settings", ex);
        return;
      }

      // SetWindowRenderMode and GetCpuId log their own errors, so the flag is set even when the
      // window mode could not be changed there.
      _isAlreadyApplied = true;
    }

    private static void SetupRenderMode(this Visual visual, ISdkLogger logger)
    {
      logger?.Debug($"Global control rendering mode is {GlobalControlSettings.ControlRenderMode}. Choosing window rendering mode");
      switch (GlobalControlSettings.ControlRenderMode)
      {
        case ControlRenderMode.CpuSpecific:
          logger?.Debug("CPU list with known rendering issues: " + string.Join(", ", GlobalControlSettings.TroubledCpus));
          // Parsed once; a failed parse is cached too, as the detected manufacturer with model -1.
          if (_cpuId == null)
          {
            _cpuId = GetCpuId(logger);
          }

          logger?.Debug($"Current CPU model is: {_cpuId}");

          if (GlobalControlSettings.TroubledCpus.Contains(_cpuId))
          {
            logger?.Debug("Setting window software rendering mode for the current CPU model");
            SetWindowRenderMode(visual, RenderMode.SoftwareOnly, logger);
            break;
          }

          logger?.Debug("Setting window hardware rendering mode");
          SetWindowRenderMode(visual, RenderMode.Default, logger);
          break;
        case ControlRenderMode.Hardware:
          logger?.Debug("Setting window default (hardware) rendering mode");
          SetWindowRenderMode(visual, RenderMode.Default, logger);
          break;
        case ControlRenderMode.Software:
          logger?.Debug("Setting window software rendering mode");
          SetWindowRenderMode(visual, RenderMode.SoftwareOnly, logger);
          break;
        default:
          // Unchanged already returns early in SetupGlobalControlSettings; any other unlisted
          // value throws here and is logged by GlobalControlSettingsImpl.
          throw new ArgumentException("Unexpected control rendering mode", nameof(GlobalControlSettings.ControlRenderMode));
      }
    }

    private static void SetWindowRenderMode(Visual visual, RenderMode renderMode, ISdkLogger logger)
    {
      try
      {
        if (_hwndTarget == null)
        {
          _hwndTarget = GetHwndTarget(visual, logger);
        }

        // A failed lookup leaves the field null, so the next call looks it up again.
        if (_hwndTarget == null)
        {
          throw new ArgumentException("_hwndTarget");
        }

        _hwndTarget.RenderMode = renderMode;
        logger?.Debug($"Window rendering mode is set as '{renderMode}'");
      }
      catch (Exception ex)
      {
        logger?.Error("Error setting window rendering mode", ex);
      }
    }

    private static HwndTarget GetHwndTarget(Visual visual, ISdkLogger logger)
    {
      HwndTarget result = null;
      try
      {
        // The result is null when the visual is not hosted in an HwndSource, which ends in the
        // catch and returns null.
        var hwndSource = PresentationSource.FromVisual(visual) as HwndSource;
        var compositionTarget = hwndSource?.CompositionTarget;
        if (compositionTarget == null)
        {
          throw new ArgumentNullException(nameof(hwndSource), "Error getting HwndSource/CompositionTarget from visual object. HwndSource is: " + hwndSource);
        }

        result = compositionTarget;
      }
      catch (Exception ex)
      {
        logger?.Error("Error getting HwndTarget from visual object", ex);
      }

      return result;
    }

    private static CpuId GetCpuId(ISdkLogger logger)
    {
      var cpuManufacturer = CpuManufacturer.Other;
      var modelNumber = -1;

      try
      {
        // Reads the machine-level variable in lower case, e.g. "intel64 family 6 model 158
        // stepping 10, genuineintel" yields Intel and model 158.
        var cpuId = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER", EnvironmentVariableTarget.Machine)?.ToLower();
        if (cpuId == null)
        {
          throw new ArgumentNullException(nameof(cpuId), "The 'PROCESSOR_IDENTIFIER' environment variable is null");
        }

        if (cpuId.IndexOf("intel", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          cpuManufacturer = CpuManufacturer.Intel;
        }
        else if (cpuId.IndexOf("amd", StringComparison.OrdinalIgnoreCase) >= 0)
        {
          cpuManufacturer = CpuManufacturer.Amd;
        }

        var splitArr = cpuId.Split(' ');
        var modelPos = Array.IndexOf(splitArr, "model");
        // The word "model" must be followed by another token; a missing or non-numeric token
        // leaves modelNumber at -1 but keeps the manufacturer already found.
        if (modelPos == -1 || modelPos >= splitArr.Length - 1)
        {
          throw new ArgumentException($"Error detecting the CPU model number. The 'model' index is: {modelPos}", nameof(modelPos));
        }

        modelNumber = int.Parse(splitArr[modelPos + 1]);
      }
      catch (Exception ex)
      {
        logger?.Error("Error getting cpu id", ex);
      }

      return new CpuId(cpuManufacturer, modelNumber);
    }
  }
}

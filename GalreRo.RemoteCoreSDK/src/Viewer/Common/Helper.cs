using System;

namespace GalreRo.RemoteCoreSDK.Viewer.Common {
  class Helper {
    /// <summary>
    /// Tries to execute action. Does nothing if exception was appeared. 
    /// </summary>
    /// <param name="action">action to execute</param>
    public static void InvokeSafely(Action action) {
      try {
        if (null != action)
          action();
      }
      catch (Exception) {
        // nothing to do
      }
    }
  }  
}

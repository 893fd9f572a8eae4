/*
 * Builds dependency properties owned by RemoteDesktopControl and runs event handlers on a
 * Dispatcher. The public register methods wrap one of three inputs into PropertyMetadata through
 * GetMetadata: a typed change callback, an optional coerce function or a ref-returning
 * PropertyDelegate. They then register the property with typeof(RemoteDesktopControl) as owner,
 * which is what lets each callback cast the object back to that type. The Invoke helpers do
 * nothing when the handler is null.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Extensions
{
  internal static class Helper
  {
    static void PropertyChanged<T>(DependencyObject o, DependencyPropertyChangedEventArgs args, PropertyDelegate<T> func)
    {
      var rdc = (RemoteDesktopControl)o;
      // The delegate returns a reference to a storage location on the control, so the new value is
      // written straight into it.
      func(rdc) = (T)args.NewValue;
    }

    public static PropertyMetadata GetMetadata<T>(PropertyDelegate<T> propDelegate = null, T defaultValue = default)
    {
      return new PropertyMetadata(defaultValue, (o, args) => PropertyChanged(o, args, propDelegate));
    }

    static PropertyMetadata GetMetadata<T>(Action<RemoteDesktopControl, T> changedCallback = null, Func<RemoteDesktopControl, object, object> coerceFunc = null, T defaultValue = default)
    {
      // Chooses the callbacks from which arguments are non-null; when only a coerce function is
      // given, an empty change callback fills its slot in the constructor.
      switch (changedCallback, coerceFunc)
      {
      case ({ }, { }):
      {
        // The coerce lambda casts the raw value to T before calling coerceFunc, so a value of
        // another type throws here.
        return new(defaultValue, (d, e) => changedCallback((RemoteDesktopControl)d, (T)e.NewValue), (d, v) => coerceFunc((RemoteDesktopControl)d, (T)v));
      }
      case (null, null):
      {
        return new(defaultValue);
      }
      default:
      {
        switch (changedCallback, coerceFunc)
        {
        case ({ }, null):
        {
          return new(defaultValue, (d, e) => changedCallback((RemoteDesktopControl)d, (T)e.NewValue));
        }
        case (null, { }):
        {
          return new(defaultValue, (d, v) => { }, (d, v) => coerceFunc((RemoteDesktopControl)d, (T)v));
        }
        default:
          return new PropertyMetadata(defaultValue);
        }
      }
      }
    }

    public static DependencyProperty RegisterProperty<T>(string name, Action<RemoteDesktopControl, T> propDelegate = null, T defaultValue = default, Func<RemoteDesktopControl, object, object> coerceFunc = null)
    {
      // A missing callback becomes a do-nothing stub, so GetMetadata always gets a non-null change
      // callback from here.
      propDelegate ??= PropertyDelegateStub<T>();
      PropertyMetadata metadata = GetMetadata(propDelegate, coerceFunc, defaultValue);
      return RegisterProperty<T>(name, metadata);
    }

    public static DependencyPropertyKey RegisterPropertyReadOnly<T>(string name, Action<RemoteDesktopControl, T> propDelegate = null, T defaultValue = default)
    {
      propDelegate ??= PropertyDelegateStub<T>();
      // The typed default selects the Action-based GetMetadata overload and means no coerce
      // function.
      PropertyMetadata metadata = GetMetadata(propDelegate, default(Func<RemoteDesktopControl, object, object>), defaultValue);
      return RegisterPropertyReadOnly<T>(name, metadata);
    }

    public static DependencyProperty RegisterProperty<T>(string name, PropertyDelegate<T> propDelegate, T defaultValue = default)
    {
      PropertyMetadata metadata = GetMetadata(propDelegate,
                                              defaultValue);
      return RegisterProperty<T>(name, metadata);
    }

    static Action<RemoteDesktopControl, T> PropertyDelegateStub<T>() { return static (_, _) => { }; }

    static DependencyProperty RegisterProperty<T>(string name, PropertyMetadata metadata)
    {
      return DependencyProperty.Register(name, typeof(T),
                                         typeof(RemoteDesktopControl), metadata);
    }

    static DependencyPropertyKey RegisterPropertyReadOnly<T>(string name, PropertyMetadata metadata)
    {
      return DependencyProperty.RegisterReadOnly(name, typeof(T),
                                                 typeof(RemoteDesktopControl), metadata);
    }

    public static bool InvokeEx<T>(this Dispatcher dispatcher, EventHandler<T> handler, object sender, T args)
      where T : EventArgs
    {
      // Returns whether a handler ran; Invoke blocks until the handler has finished on the
      // dispatcher thread.
      if (handler == null)
      {
        return false;
      }

      dispatcher.Invoke(() => handler(sender, args));
      return true;
    }

    public static void InvokeAsyncEx(this Dispatcher dispatcher, EventHandler handler, object sender)
    {
      if (handler != null)
      {
        // Queues the call and returns at once; the handler runs later on the dispatcher thread.
        dispatcher.InvokeAsync(() => handler(sender, EventArgs.Empty));
      }
    }

    public static void InvokeAsyncEx<T>(this Dispatcher dispatcher, EventHandler<T> handler, object sender, T args) where T : EventArgs
    {
      if (handler != null)
      {
        dispatcher.InvokeAsync(() => handler(sender, args));
      }
    }
  }
}

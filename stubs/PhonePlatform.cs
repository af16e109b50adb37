// Stand-in for a phone's Xamarin.Forms platform services (no Android, iOS or UWP platform runs
// here): one main thread for BeginInvokeOnMainThread and StartTimer, RuntimePlatform "Android",
// a 360 by 640 screen, named sizes, a plain native size for every view, opened addresses handed to the host, and the
// DependencyService entries Xamarin.Forms asks for. Members Xamarin.Forms never calls here throw.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

public class PhonePlatform : IPlatformServices, ISystemResourcesProvider
{
    private readonly BlockingCollection<Action> mainQueue = new BlockingCollection<Action>();
    private readonly Thread mainThread;

    /// <summary>What the app opens with Device.OpenUri.</summary>
    public event Action<Uri> UriOpened;

    public PhonePlatform(string propertiesPath)
    {
        mainThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext(this));
            foreach (var action in mainQueue.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true, Name = "main" };
        mainThread.Start();

        Device.PlatformServices = this;
        Device.Info = new ScreenInfo();
        DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
        DependencyService.RegisterSingleton<IDeserializer>(new PropertiesFile(propertiesPath));
    }

    /// <summary>Runs on the main thread and waits for the result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        return Device.InvokeOnMainThreadAsync(func).GetAwaiter().GetResult();
    }

    public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

    public string RuntimePlatform => Device.Android;

    public OSAppTheme RequestedTheme => OSAppTheme.Light;

    public void BeginInvokeOnMainThread(Action action)
    {
        mainQueue.Add(action);
    }

    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Timer timer = null;
        timer = new Timer(_ => BeginInvokeOnMainThread(() =>
        {
            if (callback())
            {
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
            else
            {
                timer.Dispose();
            }
        }), null, interval, Timeout.InfiniteTimeSpan);
    }

    public void OpenUriAction(Uri uri)
    {
        UriOpened?.Invoke(uri);
    }

    public Assembly[] GetAssemblies()
    {
        return AppDomain.CurrentDomain.GetAssemblies();
    }

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
    {
        switch (size)
        {
            case NamedSize.Micro: return 10;
            case NamedSize.Small: return 12;
            case NamedSize.Medium: return 16;
            case NamedSize.Large: return 20;
            default: return 14;
        }
    }

    public Color GetNamedColor(string name)
    {
        return Color.Default;
    }

    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
    {
        return new SizeRequest(new Size(Math.Min(widthConstraint, 100), Math.Min(heightConstraint, 40)));
    }

    public IResourceDictionary GetSystemResources()
    {
        return new ResourceDictionary();
    }

    public Ticker CreateTicker() => throw new NotSupportedException();
    public string GetHash(string input) => throw new NotSupportedException();
    public string GetMD5Hash(string input) => throw new NotSupportedException();
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
    public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
    public void QuitApplication() => throw new NotSupportedException();

    /// <summary>A phone-sized screen at scale 1.</summary>
    private class ScreenInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(360, 640);
        public override Size ScaledScreenSize => PixelScreenSize;
        public override double ScalingFactor => 1;
    }

    /// <summary>Lets awaits on the main thread continue there, as on a phone.</summary>
    private class MainThreadContext : SynchronizationContext
    {
        private readonly PhonePlatform platform;

        public MainThreadContext(PhonePlatform platform)
        {
            this.platform = platform;
        }

        public override void Post(SendOrPostCallback callback, object state)
        {
            platform.BeginInvokeOnMainThread(() => callback(state));
        }
    }
}

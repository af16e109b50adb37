// Stand-in for what a phone's Xamarin.Forms renderer does with the app: sends Start once the main
// page is set, Appearing for the page shown and Disappearing for the page left on each push and
// pop, lays pages out on a phone-sized screen, hands alerts to whoever answers them, and takes
// taps. In place of drawing, it prints the page on top as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

public class PhoneScreen
{
    public readonly Application App;

    /// <summary>The alert shown and not yet answered.</summary>
    public AlertArguments Alert { get; private set; }

    private PhoneScreen(Application app)
    {
        App = app;
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => Alert = alert);
        Root.Pushed += (sender, e) => Show(e.Page, Root.Navigation.NavigationStack.Reverse().ElementAt(1));
        Root.Popped += (sender, e) => Show(Root.CurrentPage, e.Page);
        App.SendStart();
        Show(Root, null);
    }

    /// <summary>Creates the app on the main thread and starts it as a phone does.</summary>
    public static PhoneScreen Start(PhonePlatform platform, Func<Application> newApp)
    {
        return platform.Invoke(() => new PhoneScreen(newApp()));
    }

    public NavigationPage Root => (NavigationPage)App.MainPage;

    public Page Top => Root.CurrentPage;

    private static void Show(Page page, Page left)
    {
        left?.SendDisappearing();
        foreach (var element in Enumerable.Prepend(page.Descendants(), page).OfType<VisualElement>())
        {
            element.IsPlatformEnabled = true;
        }
        page.Layout(new Rectangle(Point.Zero, Device.Info.ScaledScreenSize));
        page.SendAppearing();
    }

    /// <summary>
    /// A typed line: answers the alert shown; else "back", "pinch SCALE", "name=text" into the
    /// Entry or Editor of that x:Name (completing an Entry), or the text of a button to click it.
    /// </summary>
    public void Enter(string line)
    {
        var alert = Alert;
        int equals = line.IndexOf('=');
        if (alert != null)
        {
            Alert = null;
            alert.SetResult(line == alert.Accept);
        }
        else if (line == "back")
        {
            Root.SendBackButtonPressed();
        }
        else if (line.StartsWith("pinch "))
        {
            double scale = double.Parse(line.Substring(6));
            foreach (var view in Top.Descendants().OfType<View>().ToList())
            {
                foreach (var pinch in view.GestureRecognizers.OfType<PinchGestureRecognizer>())
                {
                    var center = new Point(0.5, 0.5);
                    pinch.SendPinchStarted(view, center);
                    pinch.SendPinch(view, scale, center);
                    pinch.SendPinchEnded(view);
                }
            }
        }
        else if (equals > 0 && Top.FindByName(line.Substring(0, equals)) is InputView input)
        {
            input.Text = line.Substring(equals + 1);
            (input as Entry)?.SendCompleted();
        }
        else
        {
            Top.Descendants().OfType<Button>().FirstOrDefault(b => b.IsVisible && b.Text == line)?.SendClicked();
        }
    }

    /// <summary>The page on top as text, and the alert shown over it.</summary>
    public string Print()
    {
        var page = Top;
        var names = page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) != null)
            .ToDictionary(f => f.GetValue(page), f => f.Name);
        var text = $"==== {page.Title} ====\n{Print(((ContentPage)page).Content, names)}\n";
        if (Alert != null)
        {
            text += $"** {Alert.Title}: {Alert.Message} [{Alert.Accept}] [{Alert.Cancel}]\n";
        }
        return text;
    }

    private static string Print(Element element, Dictionary<object, string> names)
    {
        if (element is VisualElement visual && !visual.IsVisible)
        {
            return "";
        }
        switch (element)
        {
            case Label label:
                return label.Text;
            case Button button:
                return $"[{button.Text}]";
            case InputView input:
                return $"{names.GetValueOrDefault(input)}={input.Text}";
            case Image image:
                string file = ((FileImageSource)image.Source).File;
                string found = File.Exists(Path.Combine(AppContext.BaseDirectory, file)) ? "" : " (missing)";
                return $"<{file}{found} x{image.Scale}>";
            case ListView list:
                return string.Join("\n", list.ItemsSource.Cast<TextMessage>().Select(m =>
                    $"  {m.Number:000} {m.Nickname} {m.TimeString} {m.Ip}\n    {m.Message}"));
        }
        string separator = element is StackLayout stack && stack.Orientation == StackOrientation.Horizontal ? "  " : "\n";
        return string.Join(separator, element.LogicalChildren.Select(child => Print(child, names)).Where(s => s != ""));
    }
}

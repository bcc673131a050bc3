/*
 * Runs a device-code sign-in: the start button asks the site API for a device code on a background
 * thread, then back on the UI thread shows the user code, opens the verification page in the
 * browser and starts a second thread that polls for approval. A shared attempt counter ties these
 * pieces together: Start, Reset and Later each increment it, and every background step compares
 * its captured value so results from an abandoned attempt are dropped.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

public partial class SignInPage : UserControl
{
    readonly SiteApi _api;
    readonly Account _account;
    readonly Action _signedIn;
    readonly Action? _later;
    DeviceCode? _code;
    /// <summary>
    /// Volatile so the poll thread sees increments made on the UI thread; any increment cancels
    /// in-flight work of older attempts.
    /// </summary>
    volatile int _attempt;

    public SignInPage(SiteApi api, Account account, Action signedIn, Action? later)
    {
        _api = api;
        _account = account;
        _signedIn = signedIn;
        _later = later;
        InitializeComponent();
        LaterBtn.Visibility = later == null ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnLater(object sender, RoutedEventArgs e)
    {
        // Incrementing first makes a running poll exit at its next check and makes its queued UI
        // callbacks do nothing.
        _attempt++;
        _later?.Invoke();
    }

    public void Reset(string message = "")
    {
        _attempt++;
        _code = null;
        StartBtn.IsEnabled = true;
        StartBtn.Visibility = Visibility.Visible;
        CodePanel.Visibility = Visibility.Collapsed;
        // An empty message hides the dot; a non-empty one shows it with the warning colour.
        SetStatus(message, message.Length > 0 ? "warn" : "");
    }

    void OnStart(object sender, RoutedEventArgs e)
    {
        int attempt = ++_attempt;
        StartBtn.IsEnabled = false;
        SetStatus(Loc.T("signin.connecting"), "wait");
        new Thread(Bg.Guard(() =>
        {
            (DeviceCode? code, string? err) = _api.StartDevice();
            Dispatcher.BeginInvoke(() =>
            {
                // The user may have pressed Later, Reset or Start again while the request ran;
                // then this result is stale and ignored.
                if (attempt != _attempt)
                {
                    return;
                }
                if (code == null)
                {
                    StartBtn.IsEnabled = true;
                    SetStatus(Loc.T("signin.start_failed", err!), "warn");
                    return;
                }
                _code = code;
                CodeText.Text = code.UserCode;
                StartBtn.Visibility = Visibility.Collapsed;
                CodePanel.Visibility = Visibility.Visible;
                SetStatus(Loc.T("signin.waiting"), "wait");
                OpenBrowser(code.VerificationUriComplete);
                // The poll thread gets the same attempt number, so a later Reset stops it too.
                new Thread(Bg.Guard(() => Poll(code, attempt))) { IsBackground = true, Name = "sign-in" }.Start();
            });
        })) { IsBackground = true, Name = "sign-in" }.Start();
    }

    void Poll(DeviceCode code, int attempt)
    {
        int interval = code.Interval;
        DateTime deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn);
        while (DateTime.UtcNow < deadline && attempt == _attempt)
        {
            // The sleep comes before each poll, so with an interval of 5 the first request goes
            // out after 5000 ms.
            Thread.Sleep(interval * 1000);
            if (attempt != _attempt)
            {
                return;
            }
            (PollState state, string token, Player player) = _api.PollToken(code.Code);
            switch (state)
            {
                case PollState.Pending:
                    break;
                case PollState.SlowDown:
                    // Each SlowDown lengthens every later wait, e.g. 5 s becomes 10 s, then 15 s.
                    interval += 5;
                    break;
                case PollState.Approved:
                    // The account is updated on the poll thread; only the completion callback is
                    // marshalled to the UI thread.
                    _account.SignIn(token, player);
                    Log.Info($"signed in to BriteRia as {player?.Name} ({player?.SteamId})");
                    Dispatcher.BeginInvoke(() => { if (attempt == _attempt) { _signedIn(); } });
                    return;
                case PollState.Denied:
                    Dispatcher.BeginInvoke(() => { if (attempt == _attempt) { Reset(Loc.T("signin.denied")); } });
                    return;
                default:
                    // Any state not handled above is shown as an expired code.
                    Dispatcher.BeginInvoke(() => { if (attempt == _attempt) { Reset(Loc.T("signin.expired")); } });
                    return;
            }
        }
        // Reached when the deadline passes or the attempt changed; in the latter case the check
        // inside keeps the page from being reset.
        Dispatcher.BeginInvoke(() => { if (attempt == _attempt) { Reset(Loc.T("signin.expired")); } });
    }

    void OnOpenAgain(object sender, RoutedEventArgs e)
    {
        if (_code != null)
        {
            OpenBrowser(_code.VerificationUriComplete);
        }
    }

    void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_code == null)
        {
            return;
        }
        try
        {
            System.Windows.Clipboard.SetText(_code.VerificationUriComplete);
            SetStatus(Loc.T("signin.copied"), "wait");
        }
        catch (COMException)
        {
        }
    }

    void OpenBrowser(string url)
    {
        Links.OpenSitePage(url, _api.Base);
    }

    void SetStatus(string text, string kind)
    {
        Status.Text = text;
        Dot.Visibility = kind.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only "warn" picks the warning brush; "wait" and the empty kind both use the Pointer and
        // InkMuted resources.
        Dot.Fill = (Brush)Application.Current.Resources[kind == "warn" ? "Warn" : "Pointer"];
        Status.Foreground = (Brush)Application.Current.Resources[kind == "warn" ? "Warn" : "InkMuted"];
    }
}

/*
 * Drives the whole trainer window: the sign-in forms, the toolbar and lesson path, the typing
 * stage, the live HUD and the on-screen keyboard with its error heatmap. Keystrokes arrive through
 * the window's preview handlers and go into TypingEngine, which holds the target words, the word
 * being typed and the committed results. After each change the current word, the HUD and the
 * highlighted next key are repainted. StartSpeed and StartCurrent load the engine and end in
 * PrepareInput, which rebuilds the word chips and shows the start overlay. FinishInternal stops
 * the run, records lesson progress and the session, and shows the verdict panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorneNex.Models;
using TorneNex.Services;

namespace TorneNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Brushes are created once and shared by every repaint; PaintKeyHeat compares a key's border
    /// to RedBd by reference, so highlighting must assign these same instances.
    /// </summary>
    private static readonly SolidColorBrush LeftFg = Brush("#D97706");
    private static readonly SolidColorBrush Ink = Brush("#0B1220");
    private static readonly SolidColorBrush Mute = Brush("#1E293B");
    private static readonly SolidColorBrush OkFg = Brush("#047857");
    private static readonly SolidColorBrush BadFg = Brush("#B91C1C");
    private static readonly SolidColorBrush BadBg = Brush("#EF4444");
    private static readonly SolidColorBrush NextBg = Brush("#FFF1F2");
    private static readonly SolidColorBrush KeyBg = Brush("#F8FAFC");
    private static readonly SolidColorBrush KeyBd = Brush("#E2E8F0");
    private static readonly SolidColorBrush RedBd = Brush("#E30613");
    private static readonly SolidColorBrush StageIdle = Brush("#E2E8F0");
    private static readonly SolidColorBrush StageRun = Brush("#FECACA");
    private static readonly SolidColorBrush PassBg = Brush("#F0FDF4");
    private static readonly SolidColorBrush PassBd = Brush("#86EFAC");
    private static readonly SolidColorBrush FailBg = Brush("#FEF2F2");
    private static readonly SolidColorBrush FailBd = Brush("#FECACA");
    private static readonly SolidColorBrush White = Brushes.White;

    /// <summary>
    /// Holds the bearer token set by HandleAuth or restored in OnLoaded, and emptied on logout.
    /// </summary>
    private readonly ApiClient _api = new();
    private readonly TypingEngine _engine = new();
    /// <summary>
    /// The HUD refresh four times a second is also what ends a timed speed test, since RefreshHud
    /// calls FinishInternal once the countdown reaches zero.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Drives the overlay pulse and the caret blink every 40 ms; it is started in the constructor
    /// and never stopped by this class.
    /// </summary>
    private readonly DispatcherTimer _animTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// _wordBlocks and _wordChips run parallel to the engine's Words: index i in each is the same
    /// word, and BuildWords rebuilds all of them together.
    /// </summary>
    private readonly List<TextBlock> _wordBlocks = [];
    private readonly List<Border> _wordChips = [];
    /// <summary>
    /// Keys are indexed by the same strings as the keyboard maps, lower-case letters and "space";
    /// _heat uses the same keys, so a heat entry can find its border.
    /// </summary>
    private readonly Dictionary<string, Border> _keys = new();
    /// <summary>
    /// Holds, per key, the number of presses and how many of them were errors for the current run;
    /// it is cleared by StartSpeed and StartCurrent.
    /// </summary>
    private readonly Dictionary<string, (int Total, int Wrong)> _heat = new();
    /// <summary>
    /// Turkish culture for casing key labels and heat keys, so i/İ and ı/I pair correctly.
    /// </summary>
    private readonly CultureInfo _tr = new("tr-TR");

    private Catalog? _catalog;
    private List<ProgressItem> _progress = [];

    /// <summary>
    /// Holds either "speed_test" or "lesson"; it decides the goal, whether the clock counts down or
    /// up, and which toolbar controls are shown.
    /// </summary>
    private string _mode = "speed_test";
    private string _layout = "TR_Q";
    /// <summary>
    /// Speed-test length in seconds; lesson mode sets it to 0, which RefreshHud reads as "count
    /// elapsed time".
    /// </summary>
    private int _durationSec = 60;
    private Lesson? _lesson;
    /// <summary>
    /// Index into _lesson.Levels; every reader clamps it to the valid range before use.
    /// </summary>
    private int _levelIndex;
    /// <summary>
    /// _ready stays false until OnLoaded runs, so SelectionChanged events raised while XAML
    /// initializes are ignored; _filling mutes them while code refills or reselects combos;
    /// _finishing blocks re-entry into FinishInternal.
    /// </summary>
    private bool _ready, _filling, _finishing;
    private int _animTick;
    private double _pulse;
    private bool _caretOn = true;
    /// <summary>
    /// Word font size in points, kept between 13 and 28 by the A− and A+ buttons.
    /// </summary>
    private double _fontSize = 20;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // The HUD timer is only wired here; PrepareInput starts it and FinishInternal or logout
        // stop it.
        _timer.Tick += (_, _) => RefreshHud();
        _animTimer.Tick += OnAnimTick;
        _animTimer.Start();
    }

    /// <summary>
    /// Restores a saved session when the stored auth has both a user and a token, entering the app
    /// at once and syncing afterwards. Otherwise it shows the sign-in forms and checks connectivity
    /// without awaiting it. A startup failure is logged, and it is shown on the sign-in panel if
    /// the app panel is not already up. _ready is set on both paths so the controls respond.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            TxtLogin.Text = "";
            RegName.Text = "";
            RegEmail.Text = "";
            RegPhone.Text = "";
            ForLogin.Text = "";
            ForCode.Text = "";

            // The cached catalog and progress are used at once, so the app works before or without
            // a sync.
            var auth = Store.Auth;
            _catalog = Store.Catalog;
            _progress = Store.Progress;

            if (auth?.User != null && !string.IsNullOrEmpty(auth.Token))
            {
                _api.Token = auth.Token;
                EnterApp(auth.User);
                // A failed sync is only logged; the cached catalog and progress stay in use.
                try { await SyncSilent(); }
                catch (Exception ex) { App.Log(ex); }
            }
            else
            {
                ShowAuth();
                _ = ProbeOnline();
            }
            _ready = true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            if (AppPanel.Visibility != Visibility.Visible)
            {
                TxtAuthMsg.Text = "Açılış hatası: " + ex.Message;
                ShowAuth();
            }
            _ready = true;
        }
    }

    /// <summary>
    /// Reports online only when a GET on the course catalog endpoint returns a success status
    /// within 8 seconds; any exception, a timeout included, reports offline. It uses its own
    /// short-lived HttpClient, independent of _api.
    /// </summary>
    private async Task ProbeOnline()
    {
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("TorneNex/1.1");
            var r = await http.GetAsync(ApiClient.BaseUrl + "/catalog.php");
            SetOnline(r.IsSuccessStatusCode);
        }
        catch { SetOnline(false); }
    }

    /// <summary>
    /// Updates the title-bar text, the text colour and the indicator dot together.
    /// </summary>
    private void SetOnline(bool on)
    {
        TxtOnline.Text = on ? "çevrimiçi" : "çevrimdışı";
        TxtOnline.Foreground = new SolidColorBrush(on ? Color.FromRgb(74, 222, 128) : Color.FromRgb(148, 163, 184));
        OnlineDot.Background = new SolidColorBrush(on ? Color.FromRgb(74, 222, 128) : Color.FromRgb(100, 116, 139));
    }

    /// <summary>
    /// The window has no system frame, so the title bar handles it: a double click toggles maximize
    /// and a left-button press starts a window drag.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) { ToggleMax(); return; }
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnMax_Click(object sender, RoutedEventArgs e) => ToggleMax();
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void ToggleMax() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Hides the app and the account buttons; the password boxes and the message line keep their
    /// contents.
    /// </summary>
    private void ShowAuth()
    {
        AuthPanel.Visibility = Visibility.Visible;
        AppPanel.Visibility = Visibility.Collapsed;
        BtnLogout.Visibility = Visibility.Collapsed;
        BtnSync.Visibility = Visibility.Collapsed;
        BtnResults.Visibility = Visibility.Collapsed;
        TxtUser.Text = "";
    }

    /// <summary>
    /// Builds the toolbar and keyboard before StartSpeed, because StartSpeed reads the selected
    /// category and duration and HighlightNextKey paints the key borders that BuildKeyboard
    /// creates. A failure is logged and shown in a message box instead of propagating.
    /// </summary>
    private void EnterApp(AppUser user)
    {
        try
        {
            AuthPanel.Visibility = Visibility.Collapsed;
            AppPanel.Visibility = Visibility.Visible;
            BtnLogout.Visibility = Visibility.Visible;
            BtnSync.Visibility = Visibility.Visible;
            BtnResults.Visibility = Visibility.Visible;
            TxtUser.Text = user.FullName;
            FillToolbar();
            BuildKeyboard();
            StartSpeed(SelectedDuration());
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show("Arayüz yüklenirken hata: " + ex.Message, "10 Parmak");
        }
    }

    /// <summary>
    /// Only going back to login clears the message line, so an error from register or reset stays
    /// readable while switching between those two.
    /// </summary>
    private void ShowLogin(object sender, RoutedEventArgs e)
    {
        LoginBox.Visibility = Visibility.Visible;
        RegisterBox.Visibility = Visibility.Collapsed;
        ForgotBox.Visibility = Visibility.Collapsed;
        TxtAuthMsg.Text = "";
    }

    private void ShowRegister(object sender, RoutedEventArgs e)
    {
        LoginBox.Visibility = Visibility.Collapsed;
        RegisterBox.Visibility = Visibility.Visible;
        ForgotBox.Visibility = Visibility.Collapsed;
    }

    private void ShowForgot(object sender, RoutedEventArgs e)
    {
        LoginBox.Visibility = Visibility.Collapsed;
        RegisterBox.Visibility = Visibility.Collapsed;
        ForgotBox.Visibility = Visibility.Visible;
    }

    private async void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        TxtAuthMsg.Text = "Giriş yapılıyor…";
        var login = TxtLogin.Text.Trim();
        var pass = TxtPass.Password;
        // The login call runs on the thread pool; the outer await resumes on the UI thread before
        // HandleAuth touches controls.
        var r = await Task.Run(() => _api.LoginAsync(login, pass));
        await HandleAuth(r);
    }

    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        var name = RegName.Text.Trim();
        var email = RegEmail.Text.Trim();
        // Keeps only the digits, and uses them just for the length check: "(532) 123 45 67"
        // becomes "5321234567", 10 digits, which passes.
        var phone = new string((RegPhone.Text ?? "").Where(char.IsDigit).ToArray());
        var pass = RegPass.Password ?? "";
        // The checks run in order and stop at the first failure, each one writing its own message.
        if (name.Length < 3) { TxtAuthMsg.Text = "Ad soyad en az 3 karakter olmalı."; return; }
        if (!email.Contains('@') || email.Length < 6) { TxtAuthMsg.Text = "Geçerli bir e-posta gir."; return; }
        if (phone.Length < 10) { TxtAuthMsg.Text = "Geçerli bir telefon gir."; return; }
        if (pass.Length < 6) { TxtAuthMsg.Text = "Şifre en az 6 karakter olmalı."; return; }
        TxtAuthMsg.Text = "Kayıt gönderiliyor…";
        // The value sent is the phone text as typed, only trimmed.
        var phoneRaw = RegPhone.Text.Trim();
        var r = await Task.Run(() => _api.RegisterAsync(name, email, phoneRaw, pass));
        await HandleAuth(r);
    }

    private async void BtnForgot_Click(object sender, RoutedEventArgs e)
    {
        var login = ForLogin.Text.Trim();
        var r = await _api.ForgotAsync(login);
        // Shows the server's text on success, falling back to a fixed message, or the error on
        // failure.
        TxtAuthMsg.Text = r.Ok ? r.Data ?? "Kod gönderildi." : r.Error ?? "Hata";
    }

    private async void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        var login = ForLogin.Text.Trim();
        var code = ForCode.Text.Trim();
        var newPass = ForPass.Password ?? "";

        // The reset result goes through HandleAuth like a login, so a successful reset signs the
        // user straight in.
        var r = await _api.ResetAsync(login, code, newPass);
        await HandleAuth(r);
    }

    /// <summary>
    /// Shared end of login, register and reset. A failure or a result without a user only shows the
    /// error. On success the token is set on _api and saved with Store, the indicator follows the
    /// result's Offline flag, the app is entered, and a sync follows.
    /// </summary>
    private async Task HandleAuth(ApiResult<AuthState> r)
    {
        if (!r.Ok || r.Data?.User == null)
        {
            TxtAuthMsg.Text = r.Error ?? "İşlem başarısız.";
            return;
        }
        _api.Token = r.Data.Token;
        Store.SaveAuth(r.Data);
        SetOnline(!r.Offline);
        EnterApp(r.Data.User);
        await SyncSilent();
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        // Clears the saved auth and the token, and stops the HUD timer so it does not keep
        // refreshing behind the sign-in forms.
        Store.ClearAuth();
        _api.Token = "";
        _timer.Stop();
        ShowAuth();
    }

    private async void BtnSync_Click(object sender, RoutedEventArgs e) => await SyncSilent();

    /// <summary>
    /// Pulls the catalog first and then progress. A null catalog keeps the current one and marks
    /// the app offline; a failed progress pull falls back to the progress saved in Store. The
    /// toolbar is refilled only when no run is in progress, so the combos and lesson path are not
    /// rebuilt under the typist. Exceptions are logged, never thrown.
    /// </summary>
    private async Task SyncSilent()
    {
        try
        {
            // ConfigureAwait(true) returns to the UI context; InvokeAsync then runs the field and
            // control updates on the dispatcher.
            var cat = await _api.SyncCatalogAsync().ConfigureAwait(true);
            await Dispatcher.InvokeAsync(() =>
            {
                if (cat != null) { _catalog = cat; SetOnline(true); }
                else { SetOnline(false); }
            });

            var pulled = await _api.PullProgressAsync().ConfigureAwait(true);
            await Dispatcher.InvokeAsync(() =>
            {
                _progress = pulled.HasValue ? pulled.Value.progress : Store.Progress;
                if (!_engine.Running) FillToolbar();
            });
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>
    /// Rebuilds the category and lesson combos from the catalog and restores the previous choices
    /// by category key and lesson id. Category falls back to kelime_200, then to the first item.
    /// The lesson combo always begins with the speed-test entry (Tag null), followed by the current
    /// layout's lessons numbered 01, 02, and so on.
    /// </summary>
    private void FillToolbar()
    {
        _filling = true;

        var prevCategory = (CmbCategory.SelectedItem as ComboBoxItem)?.Tag as string;
        CmbCategory.Items.Clear();
        if (_catalog?.Categories != null)
        {
            foreach (var kv in _catalog.Categories)
            {
                var ci = new ComboBoxItem { Content = kv.Value.Label, Tag = kv.Key };
                CmbCategory.Items.Add(ci);
                // The first load has no previous tag, so kelime_200 is preselected when the
                // catalog has it.
                if (kv.Key == (prevCategory ?? "kelime_200")) ci.IsSelected = true;
            }
        }
        if (CmbCategory.SelectedIndex < 0 && CmbCategory.Items.Count > 0) CmbCategory.SelectedIndex = 0;

        var prevLesson = _lesson?.Id;
        CmbLesson.Items.Clear();
        CmbLesson.Items.Add(new ComboBoxItem { Content = "Hız testi (kelime listesi)", Tag = null, IsSelected = _lesson == null });
        if (_catalog != null && _catalog.Lessons.TryGetValue(_layout, out var lessons))
        {
            int no = 0;
            foreach (var ls in lessons)
            {
                no++;
                var ci = new ComboBoxItem { Content = $"{no:00} · {ls.Title}", Tag = ls };
                CmbLesson.Items.Add(ci);
                if (prevLesson != null && ls.Id == prevLesson) ci.IsSelected = true;
            }
        }
        // A lesson no longer in the list leaves nothing selected, so the speed-test entry at index
        // 0 is selected.
        if (CmbLesson.SelectedIndex < 0) CmbLesson.SelectedIndex = 0;

        BuildLessonPath();
        ApplyModeChrome();
        // _filling is cleared at Background priority, after the dispatcher's higher-priority work,
        // so selection events caused by the refill still see it set and do not restart a run.
        Dispatcher.BeginInvoke(() => _filling = false, DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns an empty list when there is no catalog or no lessons for the current layout.
    /// </summary>
    private List<Lesson> CurrentLessons() =>
        _catalog != null && _catalog.Lessons.TryGetValue(_layout, out var list) ? list : [];

    /// <summary>
    /// True only when the lesson has levels and each level has a progress entry for this lesson,
    /// level and layout with enough repeats; a RepeatRequired of 0 or less counts as 1. Example:
    /// RepeatRequired 3 with levels at 3, 3 and 2 repeats is not complete.
    /// </summary>
    private bool LessonCompleted(Lesson lesson)
    {
        if (lesson.Levels.Count == 0) return false;
        return lesson.Levels.All(lv =>
        {
            var p = _progress.FirstOrDefault(x => x.LessonId == lesson.Id && x.LevelId == lv.Id && x.Layout == _layout);
            return (p?.Repeats ?? 0) >= Math.Max(1, lesson.RepeatRequired);
        });
    }

    private void ApplyModeChrome()
    {
        // Lesson mode hides the category and duration pickers, which only affect speed tests, and
        // shows level navigation and the verdict's next buttons.
        bool lesson = _mode == "lesson";
        CmbCategory.Visibility = lesson ? Visibility.Collapsed : Visibility.Visible;
        CmbDuration.Visibility = lesson ? Visibility.Collapsed : Visibility.Visible;
        LessonNav.Visibility = lesson ? Visibility.Visible : Visibility.Collapsed;
        if (BtnVerdictNext != null) BtnVerdictNext.Visibility = lesson ? Visibility.Visible : Visibility.Collapsed;
        if (BtnVerdictLesson != null) BtnVerdictLesson.Visibility = lesson ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The first chip is the speed test, marked active outside lesson mode; each lesson chip is
    /// active when it is the open lesson and green when LessonCompleted holds for the current
    /// layout.
    /// </summary>
    private void BuildLessonPath()
    {
        LessonPath.Children.Clear();
        LessonPath.Children.Add(PathChip("Hız testi", null, _mode != "lesson", false));
        int no = 0;
        foreach (var ls in CurrentLessons())
        {
            no++;
            LessonPath.Children.Add(PathChip($"{no:00}  {ls.Title}", ls, _mode == "lesson" && _lesson?.Id == ls.Id, LessonCompleted(ls)));
        }
    }

    /// <summary>
    /// The active state takes precedence over done for colours. The click is marked handled and
    /// jumps to the speed test when lesson is null, or to that lesson.
    /// </summary>
    private Border PathChip(string text, Lesson? lesson, bool on, bool done = false)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(99),
            Padding = new Thickness(12, 7, 12, 7),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            Background = on ? RedBd : done ? PassBg : White,
            BorderBrush = on ? RedBd : done ? PassBd : KeyBd,
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = on ? White : done ? OkFg : Ink,
            }
        };
        b.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (lesson == null) JumpSpeed();
            else JumpLesson(lesson);
        };
        return b;
    }

    /// <summary>
    /// Selecting the speed-test entry with _filling set stops CmbLesson_Changed from starting a run
    /// too, so StartSpeed runs exactly once.
    /// </summary>
    private void JumpSpeed()
    {
        _filling = true;
        CmbLesson.SelectedIndex = 0;
        _filling = false;
        StartSpeed(SelectedDuration());
    }

    /// <summary>
    /// Selects the matching combo item while muted, then opens the lesson at its first level.
    /// </summary>
    private void JumpLesson(Lesson lesson)
    {
        _filling = true;
        foreach (var item in CmbLesson.Items)
            if (item is ComboBoxItem ci && ci.Tag is Lesson x && x.Id == lesson.Id) ci.IsSelected = true;
        _filling = false;
        _mode = "lesson";
        _lesson = lesson;
        _levelIndex = 0;
        StartCurrent();
    }

    private void BtnPrevLevel_Click(object sender, RoutedEventArgs e)
    {
        if (_lesson == null) return;
        // The index is clamped at both ends; StartCurrent ignores a lesson without levels.
        _levelIndex = Math.Max(0, _levelIndex - 1);
        StartCurrent();
    }

    private void BtnNextLevel_Click(object sender, RoutedEventArgs e)
    {
        if (_lesson == null) return;
        _levelIndex = Math.Min(_lesson.Levels.Count - 1, _levelIndex + 1);
        StartCurrent();
    }

    private void BtnNextLesson_Click(object sender, RoutedEventArgs e)
    {
        var lessons = CurrentLessons();
        if (lessons.Count == 0) return;
        // With no open lesson i is -1, so the first lesson opens; after the last lesson the app
        // returns to the speed test.
        int i = _lesson == null ? -1 : lessons.FindIndex(l => l.Id == _lesson.Id);
        if (i + 1 < lessons.Count) JumpLesson(lessons[i + 1]);
        else JumpSpeed();
    }

    /// <summary>
    /// Reads the seconds from the selected item's Tag, 60 when nothing is selected or the tag is
    /// not a number.
    /// </summary>
    private int SelectedDuration()
    {
        var tag = (CmbDuration.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        return int.TryParse(tag, out var v) ? v : 60;
    }

    /// <summary>Resmi sınav 180 sn: geçmek için 90 kelime gerekir → 60 sn ≈ 30 kelime.</summary>
    private int WordGoal() => Math.Max(1, (int)Math.Round(_durationSec / 180d * 90d));

    /// <summary>
    /// Gives the number of words to generate for a speed test: at least 30 more than the goal and
    /// about 80 per minute. For 60 s the goal is round(60/180·90)=30, giving max(60, 80)=80 words;
    /// for 180 s it is max(120, 240)=240.
    /// </summary>
    private int WordsNeeded() => Math.Max(WordGoal() + 30, (int)Math.Round(_durationSec / 60d * 80d));

    private void Toolbar_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The duration and category combos share this handler; either change restarts the speed
        // test with a fresh word list.
        if (!_ready || _filling) return;
        if (_mode == "lesson") return; // ders modunda süre kontrolleri gizli
        StartSpeed(SelectedDuration());
    }

    private void CmbLayout_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _filling) return;
        var tag = (CmbLayout.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // Any tag other than TR_F means TR_Q.
        _layout = tag == "TR_F" ? "TR_F" : "TR_Q";
        // The toolbar is refilled because lessons are stored per layout, and the keyboard is
        // rebuilt from the other map before the current mode restarts.
        FillToolbar();
        BuildKeyboard();
        if (_mode == "lesson") StartCurrent();
        else StartSpeed(SelectedDuration());
    }

    private void CmbLesson_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _filling) return;
        // A Lesson tag opens that lesson at level 0 with the clock counting up; the Tag-null entry
        // returns to the speed test.
        if (CmbLesson.SelectedItem is ComboBoxItem ci && ci.Tag is Lesson ls)
        {
            _mode = "lesson";
            _durationSec = 0;
            _lesson = ls;
            _levelIndex = 0;
            StartCurrent();
        }
        else
        {
            _lesson = null;
            StartSpeed(SelectedDuration());
        }
    }

    private void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        // While a verdict is showing, Start works as a restart. Otherwise it only drops the
        // overlay, takes focus and refreshes the HUD, without touching the engine.
        if (VerdictPanel.Visibility == Visibility.Visible) { BtnRestart_Click(sender, e); return; }
        HideOverlay();
        FocusTyping();
        RefreshHud();
    }

    private void Stage_Click(object sender, MouseButtonEventArgs e)
    {
        HideOverlay();
        FocusTyping();
    }

    /// <summary>
    /// Focus goes to the window itself, because TxtType is not focusable and all typing is read by
    /// the window's preview handlers.
    /// </summary>
    private void FocusTyping()
    {
        Keyboard.Focus(this);
        Focus();
    }

    /// <summary>
    /// An open dropdown keeps its keys: Tab and typing are not taken from it.
    /// </summary>
    private bool ComboOpen() =>
        CmbCategory.IsDropDownOpen || CmbDuration.IsDropDownOpen || CmbLayout.IsDropDownOpen || CmbLesson.IsDropDownOpen;

    /// <summary>
    /// Typing is captured only while the app panel is shown without the sign-in forms, the results
    /// overlay or an open dropdown.
    /// </summary>
    private bool ShouldCaptureTyping() =>
        AppPanel.Visibility == Visibility.Visible &&
        AuthPanel.Visibility != Visibility.Visible &&
        ResultsHost.Visibility != Visibility.Visible &&
        !ComboOpen();

    /// <summary>
    /// When the overlay is already hidden, only the stage border and focus are updated. Otherwise
    /// the overlay fades out over 240 ms.
    /// </summary>
    private void HideOverlay()
    {
        if (StartOverlay.Visibility != Visibility.Visible)
        {
            StageBorder.BorderBrush = StageRun;
            FocusTyping();
            return;
        }
        var fade = new System.Windows.Media.Animation.DoubleAnimation(StartOverlay.Opacity, 0,
            TimeSpan.FromMilliseconds(240))
        { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
        // On completion the animation is removed and Opacity reset to 1, because a held animation
        // value would override later local values; then the overlay is collapsed.
        fade.Completed += (_, _) =>
        {
            StartOverlay.BeginAnimation(OpacityProperty, null);
            StartOverlay.Opacity = 1;
            StartOverlay.Visibility = Visibility.Collapsed;
        };
        StartOverlay.BeginAnimation(OpacityProperty, fade);
        StageBorder.BorderBrush = StageRun;
        FocusTyping();
    }

    /// <summary>
    /// Drops any running fade before setting Opacity to 0, so the 320 ms fade-in starts from 0 and
    /// the stage border returns to idle.
    /// </summary>
    private void ShowOverlay()
    {
        StartOverlay.BeginAnimation(OpacityProperty, null);
        StartOverlay.Opacity = 0;
        StartOverlay.Visibility = Visibility.Visible;
        StartOverlay.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        StageBorder.BorderBrush = StageIdle;
    }

    /// <summary>
    /// While the overlay shows, _pulse grows by 0.1 per 40 ms tick, one sine cycle every ~63 ticks
    /// (≈2.5 s). The button scale swings between 0.955 and 1.045, the pulse ellipse opacity between
    /// 0.22 and 0.62, and its scale between 1 and 1.12.
    /// </summary>
    private void OnAnimTick(object? sender, EventArgs e)
    {
        _animTick++;
        if (StartOverlay.Visibility == Visibility.Visible)
        {
            _pulse += 0.1;
            double s = 1 + Math.Sin(_pulse) * 0.045;
            OverlayCtaScale.ScaleX = s; OverlayCtaScale.ScaleY = s;
            OverlayPulse.Opacity = 0.22 + (Math.Sin(_pulse) + 1) * 0.20;
            double ps = 1 + (Math.Sin(_pulse) + 1) * 0.06;
            OverlayPulse.RenderTransformOrigin = new Point(0.5, 0.5);
            OverlayPulse.RenderTransform = new ScaleTransform(ps, ps);
        }
        // During a run the caret flips every 12 ticks (480 ms), and the current word is redrawn to
        // show the new state.
        if (StartOverlay.Visibility != Visibility.Visible && _engine.Running && _animTick % 12 == 0)
        {
            _caretOn = !_caretOn;
            RefreshCurrentWord();
        }
    }

    /// <summary>
    /// Steps of 1.5 points: from 20, three presses of A− give 15.5 and a fourth stops at 14; A+
    /// from 26.5 reaches the 28 cap.
    /// </summary>
    private void BtnFontMinus_Click(object sender, RoutedEventArgs e) { _fontSize = Math.Max(13, _fontSize - 1.5); ApplyFont(); }
    private void BtnFontPlus_Click(object sender, RoutedEventArgs e) { _fontSize = Math.Min(28, _fontSize + 1.5); ApplyFont(); }

    /// <summary>
    /// Only existing word blocks change; blocks made later by BuildWords read _fontSize themselves.
    /// </summary>
    private void ApplyFont()
    {
        foreach (var tb in _wordBlocks)
            tb.FontSize = _fontSize;
    }

    /// <summary>
    /// Tab and Escape work whenever the app panel is visible, even when typing is not captured: Tab
    /// restarts, Escape closes the results overlay or else ends the run as manual. Space, Enter and
    /// Backspace are taken here and marked handled; letters come through PreviewTextInput.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (AppPanel.Visibility != Visibility.Visible) return;

        if (e.Key == Key.Tab && !ComboOpen())
        {
            e.Handled = true;
            BtnRestart_Click(sender, e);
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (ResultsHost.Visibility == Visibility.Visible) ResultsHost.Visibility = Visibility.Collapsed;
            else _ = FinishInternal(true);
            return;
        }

        if (!ShouldCaptureTyping()) return;
        // The Caps Lock warning is refreshed on every captured key press.
        CapsWarn.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;

        if (e.Key is Key.Space or Key.Enter)
        {
            e.Handled = true;
            HideOverlay();
            CommitSpace();
        }
        else if (e.Key == Key.Back)
        {
            e.Handled = true;
            HideOverlay();
            _engine.Backspace();
            RefreshCurrentWord();
            RefreshHud();
            HighlightNextKey();
        }
    }

    /// <summary>
    /// Control characters are skipped and a multi-character composition is handled one char at a
    /// time, a space in it committing the word just as the space key does.
    /// </summary>
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!ShouldCaptureTyping()) return;
        if (string.IsNullOrEmpty(e.Text) || e.Text == "\b" || e.Text == "\r" || e.Text == "\n") return;
        e.Handled = true;
        HideOverlay();
        foreach (var ch in e.Text)
        {
            if (char.IsControl(ch)) continue;
            if (ch == ' ') CommitSpace(); else TypeLetter(ch);
        }
    }

    /// <summary>
    /// A letter is wrong when it lands past the end of the target word or differs from the target
    /// character there, and it is recorded under the key actually pressed. Example: target "ev",
    /// typed "e" then "x" records x as an error, since position 1 expects 'v'.
    /// </summary>
    private void TypeLetter(char ch)
    {
        var word = _engine.WordIndex < _engine.Words.Count ? _engine.Words[_engine.WordIndex] : "";
        int pos = _engine.CurrentTyped.Length;
        bool wrong = pos >= word.Length || ch != word[pos];
        RecordKey(ch.ToString(), wrong);
        _engine.SetCurrent(_engine.CurrentTyped + ch);
        RefreshCurrentWord();
        RefreshHud();
        HighlightNextKey();
    }

    /// <summary>
    /// The index is taken before TypeChar(" ") moves the engine on, so the word just committed can
    /// be scored and restyled. The space key counts as an error when that word was wrong.
    /// </summary>
    private void CommitSpace()
    {
        int index = _engine.WordIndex;
        _engine.TypeChar(" ");
        if (index < _engine.Done.Count) RecordKey("space", !_engine.Done[index].Ok);
        MarkCommitted(index);
        RefreshHud();
        HighlightNextKey();
        // A lesson finishes on its own once its last word is committed; a speed test ends only by
        // time, Escape or the finish button.
        if (_mode == "lesson" && _engine.WordIndex >= _engine.Words.Count) _ = FinishInternal(false);
    }

    /// <summary>
    /// Without a catalog, or when the chosen category is missing or empty, a built-in four-word
    /// list is repeated. For paragraflar the paragraphs are shuffled, line breaks become spaces,
    /// and words are appended paragraph by paragraph until enough are gathered, then cut to the
    /// exact count. Other categories draw random words with repeats.
    /// </summary>
    private List<string> WordsFromCategory()
    {
        int need = WordsNeeded();
        var cat = (CmbCategory.SelectedItem as ComboBoxItem)?.Tag as string ?? "kelime_200";
        if (_catalog?.Categories == null || !_catalog.Categories.TryGetValue(cat, out var wc) || wc.Words.Count == 0)
            return Generate(need, ["hazır", "mısın", "yazmaya", "başla"]);

        if (cat == "paragraflar")
        {
            var acc = new List<string>();
            foreach (var para in wc.Words.OrderBy(_ => Guid.NewGuid()))
            {
                acc.AddRange(para.Replace("\r", " ").Replace("\n", " ")
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (acc.Count >= need) break;
            }
            return acc.Count > 0 ? acc.Take(need).ToList() : Generate(need, ["hazır"]);
        }
        return Generate(need, wc.Words);
    }

    /// <summary>
    /// src must be non-empty, since rnd.Next(src.Count) picks the index; both callers pass
    /// non-empty lists. Words can repeat, even back to back.
    /// </summary>
    private static List<string> Generate(int need, IReadOnlyList<string> src)
    {
        var rnd = new Random();
        var o = new List<string>(need);
        for (int i = 0; i < need; i++) o.Add(src[rnd.Next(src.Count)]);
        return o;
    }

    /// <summary>
    /// Each speed test starts with a cleared heatmap, a hidden verdict and a newly generated word
    /// list.
    /// </summary>
    private void StartSpeed(int sec)
    {
        _mode = "speed_test"; _durationSec = sec; _lesson = null;
        _heat.Clear();
        VerdictPanel.Visibility = Visibility.Collapsed;
        LblTime.Text = "KALAN";
        LblTimeSub.Text = "saniye";
        TxtMeta.Text = "Resmi sınav barajı: 3 dakikada 90 doğru kelime  ·  Tab yeni metin  ·  Esc bitir";
        _engine.Load(WordsFromCategory());
        ApplyModeChrome();
        BuildLessonPath();
        PrepareInput();
    }

    private void StartCurrent()
    {
        // Does nothing without a lesson or when the lesson has no levels.
        if (_lesson == null || _lesson.Levels.Count == 0) return;
        _mode = "lesson"; _durationSec = 0;
        _levelIndex = Math.Clamp(_levelIndex, 0, _lesson.Levels.Count - 1);
        var lv = _lesson.Levels[_levelIndex];
        _heat.Clear();
        VerdictPanel.Visibility = Visibility.Collapsed;
        LblTime.Text = "SÜRE";
        LblTimeSub.Text = "geçen";
        // Repeats are looked up per lesson, level and layout, so Q and F progress are counted
        // apart.
        var item = _progress.FirstOrDefault(p => p.LessonId == _lesson.Id && p.LevelId == lv.Id && p.Layout == _layout);
        int reps = item?.Repeats ?? 0;
        int need = Math.Max(1, _lesson.RepeatRequired);
        TxtMeta.Text = $"{_lesson.Title}  ·  Seviye {_levelIndex + 1}/{_lesson.Levels.Count}  ·  Tekrar {reps}/{need}";
        // The hint reports whether this level already has its required repeats; RepeatRequired
        // below 1 counts as 1.
        TxtLessonHint.Text = reps >= need
            ? "Bu seviye tamam. Sonraki seviye veya sonraki derse geçebilirsin."
            : $"Bu seviyeyi {need} kez bitir. İlk tuşta başlar · Esc bitir.";
        _engine.LoadText(lv.Text);
        ApplyModeChrome();
        BuildLessonPath();
        PrepareInput();
    }

    /// <summary>
    /// Resets _finishing, rebuilds the word chips and restarts the HUD timer. Focus is posted at
    /// Input priority so it lands after the new chips and the overlay are in place.
    /// </summary>
    private void PrepareInput()
    {
        _finishing = false;
        TxtType.Text = "";
        BuildWords();
        ShowOverlay();
        TxtSave.Text = "";
        RefreshHud();
        HighlightNextKey();
        _timer.Start();
        Dispatcher.BeginInvoke(new Action(FocusTyping), DispatcherPriority.Input);
    }

    // -------------------------------------------------------------------
    // Rendering: words + live per-char coloring
    // -------------------------------------------------------------------
    private void BuildWords()
    {
        // Creates one bold chip per target word, kept in the parallel lists; the panel starts
        // transparent and fades in over 380 ms.
        WordPanel.Children.Clear();
        _wordBlocks.Clear();
        _wordChips.Clear();
        WordPanel.Opacity = 0;
        foreach (var w in _engine.Words)
        {
            var tb = new TextBlock
            {
                Text = w,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
                FontSize = _fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Mute,
            };
            var chip = new Border
            {
                Child = tb,
                Padding = new Thickness(5, 3, 5, 3),
                Margin = new Thickness(0, 3, 8, 3),
                CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                Opacity = 1,
            };
            _wordBlocks.Add(tb);
            _wordChips.Add(chip);
            WordPanel.Children.Add(chip);
        }
        WordPanel.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(380))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        RefreshCurrentWord();
    }

    /// <summary>
    /// Redraws only the word at WordIndex, one Run per character. Matches are green, and a mismatch
    /// shows the target letter white on red; extra typed letters appear in red after the word.
    /// Untyped letters stay muted, with the caret under the next one. Example: target "kedi", typed
    /// "kex" gives k, e green, d on red, i muted with the caret.
    /// </summary>
    private void RefreshCurrentWord()
    {
        int i = _engine.WordIndex;
        if (i < 0 || i >= _wordBlocks.Count) return;
        var tb = _wordBlocks[i];
        tb.Text = "";
        tb.Inlines.Clear();
        tb.Foreground = Ink;
        var word = _engine.Words[i];
        var typed = _engine.CurrentTyped;
        // Loops over the longer of target and typed text, so overtyped letters are still drawn.
        int len = Math.Max(word.Length, typed.Length);
        // An empty target with nothing typed shows only a caret on a space.
        if (len == 0)
        {
            tb.Inlines.Add(CaretRun(" "));
            EnsureCurrentVisible();
            return;
        }
        for (int k = 0; k < len; k++)
        {
            if (k < typed.Length && k < word.Length)
            {
                bool ok = typed[k] == word[k];
                tb.Inlines.Add(new Run(word[k].ToString())
                {
                    Foreground = ok ? OkFg : White,
                    Background = ok ? Brushes.Transparent : BadBg,
                    FontWeight = FontWeights.Bold
                });
            }
            else if (k < typed.Length)
            {
                // Past the end of the target the typed letter is shown, since there is no target
                // letter at that position.
                tb.Inlines.Add(new Run(typed[k].ToString())
                {
                    Foreground = White,
                    Background = BadBg,
                    FontWeight = FontWeights.Bold
                });
            }
            else
            {
                var r = new Run(word[k].ToString()) { Foreground = Mute };
                if (k == typed.Length) DecorateCaret(r);
                tb.Inlines.Add(r);
            }
        }
        // Once the typed text reaches or passes the target length, the caret sits on a trailing
        // space after the word.
        if (typed.Length >= word.Length)
        {
            tb.Inlines.Add(CaretRun(" "));
        }
        StyleChips();
        EnsureCurrentVisible();
    }

    /// <summary>
    /// Needs the block loaded and a measured viewport. The view scrolls only when the block is
    /// above or below it, leaving 8 px of margin.
    /// </summary>
    private void EnsureCurrentVisible()
    {
        int i = _engine.WordIndex;
        if (i < 0 || i >= _wordBlocks.Count) return;
        var tb = _wordBlocks[i];
        if (!tb.IsLoaded || TargetScroll.ViewportHeight <= 0) return;
        // TransformToAncestor throws when the block is not under TargetScroll in the visual tree;
        // that case just skips scrolling.
        try
        {
            var pos = tb.TransformToAncestor(TargetScroll).Transform(new Point(0, 0));
            if (pos.Y < 0)
                TargetScroll.ScrollToVerticalOffset(TargetScroll.VerticalOffset + pos.Y - 8);
            else if (pos.Y + tb.ActualHeight > TargetScroll.ViewportHeight)
                TargetScroll.ScrollToVerticalOffset(TargetScroll.VerticalOffset + (pos.Y + tb.ActualHeight) - TargetScroll.ViewportHeight + 8);
        }
        catch { }
    }

    private Run CaretRun(string text)
    {
        var r = new Run(text) { Foreground = Ink };
        DecorateCaret(r);
        return r;
    }

    /// <summary>
    /// The caret is a 2.4 px underline that blinks by switching between RedBd and a transparent
    /// pen. The decoration never goes away, so the text does not shift when it blinks.
    /// </summary>
    private void DecorateCaret(Run run)
    {
        var pen = new Pen(_caretOn ? RedBd : Brushes.Transparent, 2.4);
        var caret = new TextDecoration(TextDecorationLocation.Underline, pen, 1, TextDecorationUnit.Pixel, TextDecorationUnit.Pixel);
        run.TextDecorations = new TextDecorationCollection { caret };
    }

    /// <summary>
    /// The current chip is scaled to 1.08 and earlier chips back to 1. The 0.01 tolerance stops
    /// each repaint from restarting an animation that is already there. Earlier chips keep the
    /// background MarkCommitted gave them; later ones are cleared.
    /// </summary>
    private void StyleChips()
    {
        int cur = _engine.WordIndex;
        for (int i = 0; i < _wordChips.Count; i++)
        {
            var chip = _wordChips[i];
            if (i == cur)
            {
                chip.Opacity = 1;
                chip.Background = NextBg;
                if (chip.RenderTransform is ScaleTransform st && Math.Abs(st.ScaleX - 1.08) > .01) PulseScale(st, 1.08);
            }
            else if (i < cur)
            {
                chip.Opacity = 1;
                if (chip.RenderTransform is ScaleTransform st && Math.Abs(st.ScaleX - 1.0) > .01) PulseScale(st, 1.0);
            }
            else
            {
                chip.Opacity = 1;
                chip.Background = Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// The animation has only a To value, so it starts from the current animated scale; BackEase
    /// with amplitude 0.35 overshoots slightly before settling.
    /// </summary>
    private static void PulseScale(ScaleTransform st, double to)
    {
        var a = new System.Windows.Media.Animation.DoubleAnimation(to, TimeSpan.FromMilliseconds(160))
            { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = .35, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
    }

    /// <summary>
    /// A word counts as correct only when the engine has a Done entry for it marked Ok. Its
    /// coloured runs are replaced by plain text, green or underlined red, and its chip gets a tint
    /// and pops from 1.18 back to 1. The next word is then redrawn with the caret.
    /// </summary>
    private void MarkCommitted(int index)
    {
        if (index < 0 || index >= _wordBlocks.Count) return;
        bool ok = index < _engine.Done.Count && _engine.Done[index].Ok;
        var tb = _wordBlocks[index];
        tb.Inlines.Clear();
        tb.Text = _engine.Words[index];
        tb.FontWeight = FontWeights.Bold;
        tb.Foreground = ok ? OkFg : BadFg;
        tb.TextDecorations = ok ? null : TextDecorations.Underline;
        if (index < _wordChips.Count)
        {
            var chip = _wordChips[index];
            chip.Background = new SolidColorBrush(ok ? Color.FromRgb(167, 243, 208) : Color.FromRgb(254, 202, 202));
            chip.Opacity = 1;
            if (chip.RenderTransform is ScaleTransform st)
            {
                var a = new System.Windows.Media.Animation.DoubleAnimation(1.18, 1, TimeSpan.FromMilliseconds(240))
                { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = .55, EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
                st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            }
        }
        RefreshCurrentWord();
    }

    private void RecordKey(string raw, bool err)
    {
        // Spaces map to "space" and letters to Turkish lower case, matching the _keys names, so
        // "I" is counted on the "ı" key.
        var k = raw == " " || raw == "space" ? "space" : TrLower(raw);
        if (string.IsNullOrEmpty(k)) return;
        _heat.TryGetValue(k, out var d);
        _heat[k] = (d.Total + 1, d.Wrong + (err ? 1 : 0));
        PaintKeyHeat(k);
    }

    private string TrLower(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s == "İ") return "i";
        if (s == "I") return "ı";
        return s.ToLower(_tr);
    }

    // -------------------------------------------------------------------
    // HUD, rings, progress
    // -------------------------------------------------------------------
    private void RefreshHud()
    {
        // Copies the engine's stats into the HUD, rounding WPM, accuracy and CPM to whole numbers.
        var s = _engine.Stats();
        StatOk.Text = s.Correct.ToString();
        StatBad.Text = s.Wrong.ToString();
        StatWpm.Text = Math.Round(s.Wpm).ToString();
        StatAcc.Text = Math.Round(s.Accuracy) + "%";
        StatCpm.Text = Math.Round(s.Cpm).ToString();

        // The speed-test goal is WordGoal: 30 words for 60 s, 90 for 180 s, 150 for 300 s. A
        // lesson's goal is every word of the level, at least 1. The left counter and the correct
        // card turn green once the goal is met.
        int goal = _mode == "speed_test"
            ? WordGoal()
            : Math.Max(1, _engine.Words.Count);
        int left = Math.Max(0, goal - s.Correct);
        StatGoal.Text = goal.ToString();
        StatLeft.Text = left.ToString();
        StatLeft.Foreground = left == 0 ? OkFg : LeftFg;
        CardOk.Background = s.Correct >= goal ? PassBg : White;
        CardOk.BorderBrush = s.Correct >= goal ? PassBd : KeyBd;

        // Ring scales: 70 WPM fills the ring, so 35 WPM shows 50%; accuracy is used directly; 350
        // CPM fills the CPM ring.
        RingHelper.Set(RingWpm, Math.Min(100, s.Wpm / 70.0 * 100), 84);
        RingHelper.Set(RingAcc, s.Accuracy, 84);
        RingHelper.Set(RingCpm, Math.Min(100, s.Cpm / 350.0 * 100), 84);

        int secLeft = 0;
        if (_mode == "speed_test" && _durationSec > 0)
        {
            secLeft = _durationSec;
            // Before the first keystroke StartedAt is null and the full duration is shown.
            if (_engine.StartedAt is { } st)
                secLeft = Math.Max(0, _durationSec - (int)(DateTime.Now - st).TotalSeconds);
            // 125 s shows as "2:05" and 45 s as "45s".
            StatTime.Text = secLeft >= 60 ? $"{secLeft / 60}:{secLeft % 60:00}" : secLeft + "s";
            RingHelper.Set(RingTime, _durationSec == 0 ? 0 : secLeft * 100.0 / _durationSec, 84);
            // The countdown ends the run here, guarded by Running and _finishing so only one
            // finish starts.
            if (secLeft <= 0 && _engine.Running && !_finishing) _ = FinishInternal(false);
        }
        else
        {
            // Lesson mode shows elapsed seconds, and the ring fills at 180 s, so 90 s shows 50%.
            var el = _engine.StartedAt is { } st2 ? (int)(DateTime.Now - st2).TotalSeconds : 0;
            StatTime.Text = el + "s";
            RingHelper.Set(RingTime, Math.Min(100, el / 180.0 * 100), 84);
        }

        // The bar shows committed words out of all words, across the stage width minus its 2 px
        // borders; 20 of 80 words is 25%.
        double pct = _engine.Words.Count == 0 ? 0 : _engine.WordIndex * 100.0 / _engine.Words.Count;
        ProgressFill.Width = Math.Max(0, (StageBorder.ActualWidth - 4) * pct / 100);
    }

    // -------------------------------------------------------------------
    // Keyboard
    // -------------------------------------------------------------------
    private void BuildKeyboard()
    {
        // Builds the rows of the selected layout map. Each key is a bordered label with a
        // finger-colour strip, and a key missing from the finger map falls back to "th".
        KbHost.Children.Clear();
        _keys.Clear();
        var rows = _layout == "TR_Q" ? KeyboardMaps.RowsQ : KeyboardMaps.RowsF;
        var finger = _layout == "TR_Q" ? KeyboardMaps.FingerQ : KeyboardMaps.FingerF;
        foreach (var row in rows)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var k in row)
            {
                var f = finger.TryGetValue(k, out var fv) ? fv : "th";
                // The space bar is 330 wide and every other key 50.
                double w = k == "space" ? 330 : 50;
                var b = new Border
                {
                    Width = w,
                    Height = 47,
                    Margin = new Thickness(3, 0, 3, 0),
                    CornerRadius = new CornerRadius(10),
                    Background = KeyFace(),
                    BorderBrush = KeyBd,
                    BorderThickness = new Thickness(1),
                    Tag = k,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1, 1)
                };
                var grid = new Grid();
                grid.Children.Add(new TextBlock
                {
                    Text = k == "space" ? "BOŞLUK" : k.ToUpper(_tr),
                    FontWeight = FontWeights.Bold,
                    FontSize = k == "space" ? 11 : 13.5,
                    Foreground = Brush("#334155"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                grid.Children.Add(new Border
                {
                    Height = 3.5,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(KeyboardMaps.FingerColor(f)),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(8, 0, 8, 5)
                });
                b.Child = grid;
                // A key label that repeats in a map keeps only its last border in _keys.
                _keys[k] = b;
                panel.Children.Add(b);
            }
            KbHost.Children.Add(panel);
        }
        HighlightNextKey();
    }

    /// <summary>
    /// Every key is reset to idle or highlighted and animated to scale 1 or 1.12. Heat is then
    /// repainted on keys that are not highlighted, since the reset just replaced their background.
    /// </summary>
    private void HighlightNextKey()
    {
        var next = _engine.NextKey();
        foreach (var (k, b) in _keys)
        {
            bool on = k == next;
            b.BorderBrush = on ? RedBd : KeyBd;
            b.BorderThickness = new Thickness(on ? 2.2 : 1);
            b.Background = on ? NextBg : KeyFace();
            if (b.RenderTransform is ScaleTransform st) PulseScale(st, on ? 1.12 : 1);
            if (_heat.ContainsKey(k) && !on) PaintKeyHeat(k);
        }
    }

    /// <summary>
    /// Shades a key by its error rate once it has some data. amt is the larger of the error rate
    /// and up to 0.35 for use, reached at 18 presses. Example: 2 errors in 5 presses gives rate 0.4
    /// and amt max(0.4, 0.097)=0.4, so the fill is RGB(239, 193, 186).
    /// </summary>
    private void PaintKeyHeat(string k)
    {
        if (!_keys.TryGetValue(k, out var b)) return;
        // The highlighted next key keeps its highlight; this reference check against RedBd is why
        // highlighting uses that same brush.
        if (b.BorderBrush == RedBd) return;
        if (!_heat.TryGetValue(k, out var d) || d.Total == 0) return;
        double rate = Math.Clamp(d.Wrong / (double)d.Total, 0, 1);
        // A key with under 8% errors and fewer than 4 presses stays plain, so 0 errors in 3
        // presses paints nothing.
        if (rate < .08 && d.Total < 4) return;
        double amt = Math.Max(rate, Math.Min(1, d.Total / 18.0) * .35);
        b.Background = new SolidColorBrush(Color.FromRgb((byte)(255 - amt * 40), (byte)(241 - amt * 120), (byte)(242 - amt * 140)));
    }

    // -------------------------------------------------------------------
    // Results
    // -------------------------------------------------------------------
    private void BtnRestart_Click(object sender, RoutedEventArgs e)
    {
        // Restarts the current mode with fresh content. Tab, the Yeniden button, the verdict's
        // retry button and Start while a verdict shows all come here.
        if (_mode == "speed_test") StartSpeed(SelectedDuration()); else StartCurrent();
        HideOverlay();
        FocusTyping();
    }

    private async void BtnFinish_Click(object sender, RoutedEventArgs e) => await FinishInternal(true);

    /// <summary>
    /// Ends the run once: nothing happens if a finish is already running or nothing was typed.
    /// Lesson runs first update and push progress. Every run then posts a session summary, writes
    /// it locally and shows the verdict; _finishing is always released in finally.
    /// </summary>
    private async Task FinishInternal(bool manual)
    {
        if (_finishing || _engine.StartedAt == null) return;
        _finishing = true;
        try
        {
            // The engine and HUD timer stop before the stats are read, so the timer cannot start a
            // second finish while this one awaits.
            _engine.Stop();
            _timer.Stop();
            var s = _engine.Stats();

            // ---------------- Lesson ilerleme kayıt ----------------
            if (_mode == "lesson" && _lesson != null)
            {
                var lv = _lesson.Levels[Math.Clamp(_levelIndex, 0, _lesson.Levels.Count - 1)];
                var item = _progress.FirstOrDefault(p => p.LessonId == _lesson.Id && p.LevelId == lv.Id && p.Layout == _layout);
                // Reuses the progress entry for this lesson, level and layout, or makes a new one,
                // then adds a repeat and keeps the best accuracy and WPM.
                if (item == null) { item = new ProgressItem { LessonId = _lesson.Id, LevelId = lv.Id, Layout = _layout }; }
                item.Repeats++;
                item.BestAccuracy = Math.Max(item.BestAccuracy, s.Accuracy);
                item.BestWpm = Math.Max(item.BestWpm, s.Wpm);
                // Completed becomes 1 when the required repeats are reached and is never reset
                // here.
                item.Completed = item.Repeats >= Math.Max(1, _lesson.RepeatRequired) ? 1 : item.Completed;
                // Every matching entry is removed before the updated one is added, so the list
                // holds one entry per lesson, level and layout.
                _progress.RemoveAll(p => p.LessonId == item.LessonId && p.LevelId == item.LevelId && p.Layout == item.Layout);
                _progress.Add(item);
                Store.Progress = _progress;

                // Progress is already in Store, so a failed push loses nothing locally.
                try { await _api.PushProgressAsync(_progress); } catch { }
                TxtSave.Text = "Sonuç kaydedildi.";
            }

            // ---------------- Ağa gönder ----------------
            var session = new
            {
                mode = _mode,
                layout = _layout,
                lesson_id = _lesson?.Id,
                level_id = _mode == "lesson" && _lesson != null ? _lesson.Levels[Math.Clamp(_levelIndex, 0, _lesson.Levels.Count - 1)].Id : null,
                duration_sec = _durationSec > 0 ? (int?)_durationSec : null,
                stats = new
                {
                    wpm = s.Wpm,
                    cpm = s.Cpm,
                    accuracy = s.Accuracy,
                    correct_chars = 0,
                    incorrect_chars = 0,
                    total_chars = 0,
                    correct_words = s.Correct,
                    wrong_words = s.Wrong
                }
            };
            // A failed session push is ignored; the summary is still written to last-session.json.
            try
            {
                await _api.PushSessionAsync(session);
            }
            catch { }

            // ---------------- Sonucu kaydet ----------------
            Store.Write("last-session.json", session);
            TxtSave.Text = "Sonuç kaydedildi.";

            // ---------------- Verdict paneli ----------------
            int goal = _mode == "speed_test" ? WordGoal() : 0;
            // Lessons have goal 0, so passed is always false for them, and their verdict depends
            // on repeats instead. Example: RepeatRequired 2 gives TEKRAR after the first finish of
            // a level and SEVİYE TAMAM after the second.
            bool passed = goal > 0 && s.Correct >= goal;
            int need = _lesson != null ? Math.Max(1, _lesson.RepeatRequired) : 0;
            var lvNow = _lesson != null ? _lesson.Levels[Math.Clamp(_levelIndex, 0, _lesson.Levels.Count - 1)] : null;
            int reps = lvNow != null
                ? _progress.FirstOrDefault(p => p.LessonId == _lesson!.Id && p.LevelId == lvNow.Id && p.Layout == _layout)?.Repeats ?? 0
                : 0;
            bool levelDone = _mode == "lesson" && reps >= need;
            // lessonDone means the current level is the lesson's last level.
            bool lessonDone = _lesson != null && _levelIndex >= _lesson.Levels.Count - 1;

            VerdictPanel.Visibility = Visibility.Visible;
            VerdictPanel.Background = _mode == "lesson" ? (levelDone ? PassBg : FailBg) : (passed || goal == 0 ? PassBg : FailBg);
            VerdictPanel.BorderBrush = _mode == "lesson" ? (levelDone ? PassBd : FailBd) : (passed || goal == 0 ? PassBd : FailBd);
            VerdictBadge.Background = _mode == "lesson" ? (levelDone ? OkFg : LeftFg) : (passed || goal == 0 ? OkFg : BadFg);
            VerdictBadgeTxt.Text = _mode == "lesson" ? (levelDone ? (lessonDone ? "DERS TAMAM" : "SEVİYE TAMAM") : "TEKRAR") : (passed ? "BAŞARILI" : "YETERSİZ");
            VerdictScore.Text = goal > 0 ? $"{s.Correct} / {goal}" : $"{s.Correct} doğru";

            if (_mode == "lesson" && _lesson != null)
            {
                VerdictMsg.Text = levelDone
                    ? (lessonDone
                        ? $"{_lesson.Title} bitti. {s.Correct} doğru, %{Math.Round(s.Accuracy)}. Sonraki derse geç."
                        : $"Seviye {_levelIndex + 1} tamam ({reps}/{need}). Sonraki seviyeye geç.")
                    : $"Tekrar {reps}/{need}. Aynı seviyeyi bir kez daha yaz.";
                // Only one next button is enabled, and only when the level is done: next level
                // before the last level, next lesson on the last.
                BtnVerdictNext.IsEnabled = levelDone && !lessonDone;
                BtnVerdictLesson.IsEnabled = levelDone && lessonDone;
            }
            else
            {
                VerdictMsg.Text = passed
                    ? $"Tebrikler. {s.Correct} doğru kelime, {Math.Round(s.Wpm)} WPM, %{Math.Round(s.Accuracy)} doğruluk."
                    : $"Baraj {goal} doğru kelime. {s.Correct} doğru, {s.Wrong} yanlış · {Math.Round(s.Wpm)} WPM.";
            }

            // The lesson path is rebuilt so a lesson that just became complete turns green.
            BuildLessonPath();
            ShowOverlay();
        }
        finally
        {
            _finishing = false;
        }
    }

    /// <summary>
    /// Two overloads, for the buttons' Click and for a press on the dimmed backdrop.
    /// </summary>
    private void CloseResults(object sender, RoutedEventArgs e) => ResultsHost.Visibility = Visibility.Collapsed;
    private void CloseResults(object sender, MouseButtonEventArgs e) => ResultsHost.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Reads sessions.json, not the last-session.json written by FinishInternal, and shows up to
    /// the first 24 rows. A card is highlighted when it has at least 20 WPM or at least 90%
    /// accuracy; a missing date shows a dash.
    /// </summary>
    private void OpenResults(object sender, RoutedEventArgs e)
    {
        ResultsList.Children.Clear();
        var list = Store.Read<List<SessionRow>>("sessions.json") ?? [];
        if (list.Count == 0)
        {
            ResultsEmpty.Visibility = Visibility.Visible;
            ResultsHost.Visibility = Visibility.Visible;
            return;
        }
        ResultsEmpty.Visibility = Visibility.Collapsed;
        foreach (var row in list.Take(24))
        {
            bool ok = row.Wpm >= 20 || row.Accuracy >= 90;
            var card = new Border
            {
                Background = ok ? PassBg : White,
                BorderBrush = KeyBd,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = (row.Mode == "lesson" ? "Ders" : "Hız testi") + "  ·  " + (row.Layout == "TR_Q" ? "Q Klavye" : "F Klavye"), FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Ink });
            left.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(row.CreatedAt) ? "—" : row.CreatedAt, FontSize = 12, Foreground = Brush("#64748B"), Margin = new Thickness(0, 3, 0, 0) });
            var right = new TextBlock
            {
                Text = $"{Math.Round(row.Wpm)} WPM   %{Math.Round(row.Accuracy)}",
                FontWeight = FontWeights.Black,
                FontSize = 16,
                Foreground = RedBd,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(right, 1);
            g.Children.Add(left);
            g.Children.Add(right);
            card.Child = g;
            ResultsList.Children.Add(card);
        }
        ResultsHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Parses a hex colour string through BrushConverter; the ! assumes the string is a valid
    /// colour.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;

    /// <summary>
    /// Returns a new vertical gradient on every call; at 90° it runs from top to bottom.
    /// </summary>
    private static LinearGradientBrush KeyFace() =>
        new(Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249), 90);

}

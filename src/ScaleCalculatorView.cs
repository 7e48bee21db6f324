/*
 * Builds and drives a scale-and-map calculator screen: a header with three solve-mode buttons, an
 * input column for map length, real distance and the scale denominator, a ruler card, a column of
 * scale forms, steps and grade, and a bottom strip with a landmark check and a practice quiz.
 * Every input writes into one shared ScaleState. Input, mode, preset and reset changes all pass
 * through RefreshAll, which calls ScaleMath.Solve and then rewrites each result label, the ruler,
 * the steps and the landmark line from that state. The _suppress flag stops a value the code
 * writes into a box or slider from re-entering that widget's change handler. The constructor
 * builds the layout before wiring events, because the handlers and the refresh code dereference
 * the widget fields with the null-forgiving operator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace QuabeTec.ScaleCalculator;

/// <summary>
/// Scale & map calculator GUI built from the standard layout:
/// header (title + mode buttons) / middle workspace (input column + ruler +
/// result column) / bottom training area, each on clean flat cards.
/// The right column holds the scale forms, step formulas, grade and pitfalls.
/// All numeric results come from ScaleMath; the ruler only renders.
/// </summary>
public sealed class ScaleCalculatorView : UserControl
{
    // Flat, data-viz palette aligned with the standard layout preview.
    internal static readonly Color CAppBg = Color.Parse("#F4F6FB");
    /// <summary>
    /// Internal static colours, so other classes in the assembly can reuse the same palette through
    /// B().
    /// </summary>
    internal static readonly Color CSurface = Color.Parse("#FFFFFF");
    internal static readonly Color CSurfaceAlt = Color.Parse("#F7F9FE");
    internal static readonly Color CLine = Color.Parse("#E3E8F3");
    internal static readonly Color CLineStrong = Color.Parse("#D2DAEA");
    internal static readonly Color CInk = Color.Parse("#111A2E");
    internal static readonly Color CInkDim = Color.Parse("#5B6A86");
    internal static readonly Color CInkFaint = Color.Parse("#8A97B1");
    internal static readonly Color CAccent = Color.Parse("#2F6BFF");
    internal static readonly Color CAccentDark = Color.Parse("#1F4FD0");
    internal static readonly Color CAccentSoft = Color.Parse("#EAF1FF");
    internal static readonly Color CSuccess = Color.Parse("#1F9D6B");
    internal static readonly Color CDanger = Color.Parse("#D64545");
    internal static readonly Color CWarn = Color.Parse("#D98613");
    internal static readonly Color CHero = Color.Parse("#12203C");

    /// <summary>
    /// Source of the preset and landmark lists that BuildLeft and BuildBottom turn into buttons and
    /// combo items.
    /// </summary>
    private readonly ScaleData _data;
    /// <summary>
    /// Per-language text table read by T; T falls back to DefaultTexts.Zh and then to the key
    /// itself.
    /// </summary>
    private readonly Dictionary<string, string> _texts;
    private readonly string _language;
    /// <summary>
    /// Kept for the view's lifetime and handed to ScaleMath.GenerateQuiz each time NewQuiz runs.
    /// </summary>
    private readonly Random _rnd = new();
    /// <summary>
    /// The one mutable model for map length, real distance in centimetres, scale denominator and
    /// mode. Handlers write into it, ScaleMath.Solve updates it, and the ruler receives a clone on
    /// each refresh.
    /// </summary>
    private readonly ScaleState _state = new();

    // ---- Widget references ----
    private Button? _btnReal, _btnMap, _btnScale;
    private Slider? _mapSlider;
    private TextBox? _mapBox;
    private TextBox? _realBox, _nBox;
    private ComboBox? _unitBox;
    private TextBlock? _mapCardLabel, _realCardLabel, _scaleCardLabel;
    private TextBlock? _mapResultText, _realResultText, _scaleResultText;
    private Border? _mapCard, _realCard, _scaleCard;
    private WrapPanel? _presetPanel;
    private ScaleRuler? _ruler;
    private TextBlock? _digitalText, _verbalText, _segmentText;
    private TextBlock? _gradeTitle, _gradeNote, _gradeRule;
    private Border? _gradeChip;
    private StackPanel? _stepsPanel;
    private Button? _stepsToggle;
    /// <summary>
    /// Mirrors the visibility of _stepsPanel, which starts hidden, so the first ToggleSteps call
    /// shows it.
    /// </summary>
    private bool _stepsOpen;
    private ComboBox? _landmarkBox;
    private TextBlock? _landmarkResult;
    private TextBlock? _quizPrompt, _quizFeedback, _quizStreak, _quizUnit;
    private TextBox? _quizInput;
    private Button? _quizCheck, _quizNext;
    private StackPanel? _quizSteps;

    /// <summary>
    /// Text key for the unit the real-distance box is typed and shown in. TryParseReal reads input
    /// in this unit, ToUnit converts to it, and SyncUnitDisplay keeps it in step with _unitBox.
    /// </summary>
    private string _realUnit = "unit.km";
    /// <summary>
    /// True while code assigns a value to a box or slider. The change handlers return early when it
    /// is set, so the assignment does not overwrite state or trigger a nested refresh.
    /// </summary>
    private bool _suppress;

    // ---- Practice quiz ----
    private int _streak;
    /// <summary>
    /// Current quiz item. CheckQuiz and ShowQuizSteps read its answer, unit key and step keys.
    /// </summary>
    private QuizItem _quiz = new();
    /// <summary>
    /// Set once the current question has been graded. It blocks a second grading (and a second
    /// streak change) until NewQuiz clears it.
    /// </summary>
    private bool _quizAnswered;

    public ScaleCalculatorView(ScaleData data, Dictionary<string, string> texts, string language)
    {
        _data = data;
        _texts = texts;
        _language = language;
        // The order matters. Widgets must exist before WireEvents attaches handlers to them,
        // SetMode and RefreshAll write into them, and NewQuiz fills the quiz widgets that
        // BuildBottom created.
        BuildLayout();
        WireEvents();
        // initial: true skips SetMode's own Solve call; SetMode still runs RefreshAll, which
        // solves the state.
        SetMode(SolveMode.Real, initial: true);
        NewQuiz();
        // Runs a full refresh with syncInputs so the map, scale and real boxes show values derived
        // from the state, not just the literal defaults set when the boxes were built.
        RefreshAll(syncInputs: true);
    }

    /// <summary>
    /// Looks up a display string in the active language table, then in the built-in Chinese table,
    /// and finally returns the key unchanged. A missing translation therefore shows as its key, not
    /// as an empty label.
    /// </summary>
    public string T(string key)
    {
        if (_texts.TryGetValue(key, out var v)) return v;
        return DefaultTexts.Zh.TryGetValue(key, out var z) ? z : key;
    }

    /// <summary>
    /// Formats with the invariant culture, so numbers passed as raw values use '.' as the decimal
    /// separator whatever the system locale.
    /// </summary>
    public string TF(string key, params object[] args) => string.Format(CultureInfo.InvariantCulture, T(key), args);

    // ================================================================== Layout

    private void BuildLayout()
    {
        // Four rows: header and footer size to content, the bottom training strip sizes to
        // content, and the star row gives all remaining height to the workspace.
        var root = new Grid { Background = B(CAppBg) };
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // header
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));   // middle workspace
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // bottom training
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // footer

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var middle = new Grid { Margin = new Thickness(16, 12, 16, 8) };
        // Two fixed side columns of 300 and 320 with 16-pixel gaps; only the centre ruler column
        // stretches when the window is resized.
        middle.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(300)));   // left input
        middle.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(16)));    // gap
        middle.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));       // ruler
        middle.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(16)));    // gap
        middle.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(320)));   // grade table

        var left = BuildLeft();
        Grid.SetColumn(left, 0);
        middle.Children.Add(left);

        // The column-2 card is the ruler, and the column-4 card holds the forms, steps, grade and
        // pitfalls.
        var right = BuildMiddle();
        Grid.SetColumn(right, 2);
        middle.Children.Add(right);

        var grade = BuildRight();
        Grid.SetColumn(grade, 4);
        middle.Children.Add(grade);

        Grid.SetRow(middle, 1);
        root.Children.Add(middle);

        var bottom = BuildBottom();
        Grid.SetRow(bottom, 2);
        root.Children.Add(bottom);

        var footer = new Border
        {
            Background = B(CSurfaceAlt),
            BorderBrush = B(CLine),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 9),
            Child = Tb(T("common.footer"), 11, CInkFaint),
        };
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        Content = root;
    }

    // ----------------------------------------------------------- header

    private Control BuildHeader()
    {
        var title = Tb(T("app.title"), 22, CInk, FontWeight.SemiBold);
        var subtitle = Tb(T("app.subtitle"), 12, CInkDim);

        // These three buttons get their active or inactive look from StyleMode each time
        // UpdateModeButtons runs; WireEvents attaches their click handlers.
        _btnReal = Btn(T("mode.real"));
        _btnMap = Btn(T("mode.map"));
        _btnScale = Btn(T("mode.scale"));

        var modeRow = H(8);
        modeRow.Children.Add(_btnReal);
        modeRow.Children.Add(_btnMap);
        modeRow.Children.Add(_btnScale);

        var left = V(2);
        left.Children.Add(title);
        left.Children.Add(subtitle);

        var grid = new Grid
        {
            Background = B(CSurface),
            Margin = new Thickness(0),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var leftPad = new Border { Padding = new Thickness(20, 14, 10, 14), Child = left };
        Grid.SetColumn(leftPad, 0);
        grid.Children.Add(leftPad);

        var rp = V(4);
        var rightPad = new Border { Padding = new Thickness(10, 14, 20, 14), VerticalAlignment = VerticalAlignment.Center, Child = rp };
        rp.Children.Add(Tb(T("mode.hint"), 10.5, CInkFaint, align: TextAlignment.Right));
        rp.Children.Add(modeRow);
        Grid.SetColumn(rightPad, 1);
        grid.Children.Add(rightPad);

        return new Border
        {
            Background = B(CSurface),
            BorderBrush = B(CLine),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid,
        };
    }

    // ----------------------------------------------------------- left column

    private Control BuildLeft()
    {
        var panel = V(10);

        var inputTitle = H(6);
        inputTitle.Children.Add(new Border { Width = 4, Height = 16, Background = B(CAccent), CornerRadius = new CornerRadius(2) });
        inputTitle.Children.Add(H3(T("input.title")));
        panel.Children.Add(inputTitle);

        // The map card is the only one built through BuildInputCard with a slider. Its out
        // parameters fill the _map* fields that the handlers and RefreshAll dereference later.
        panel.Children.Add(BuildInputCard("input.map", "unit.cm", out _mapCard, out _mapCardLabel, out _mapResultText,
            out _mapSlider, out _mapBox, withSlider: true));
        panel.Children.Add(BuildRealCard());
        panel.Children.Add(BuildScaleCard());

        panel.Children.Add(Label(T("input.presets"), 11.5, CInkFaint));
        _presetPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        // One button per preset. The preset is captured in the closure (and also stored in Tag),
        // so a click applies that preset's scale denominator.
        foreach (var p in _data.Presets)
        {
            var b = Btn(T(p.NameKey));
            b.Tag = p;
            b.Click += (_, _) => ApplyPreset(p);
            b.Margin = new Thickness(0, 0, 6, 6);
            _presetPanel.Children.Add(b);
        }
        panel.Children.Add(_presetPanel);

        panel.Children.Add(Divider());
        var reset = Btn(T("input.reset"));
        reset.Click += (_, _) => ResetState();
        panel.Children.Add(reset);

        panel.Children.Add(Tb(T("input.dragHint"), 10.5, CInkFaint));

        // Vertical scrolling only, so the fixed 300-pixel column wraps its text instead of
        // widening the card.
        var scroll = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(14), Child = panel },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        return Card(scroll);
    }

    /// <summary>
    /// Builds a labelled card with a right-docked result text, a numeric box and, when withSlider
    /// is true, a slider. The card, label, result, slider and box go back through out parameters so
    /// the caller can keep references.
    /// </summary>
    private Control BuildInputCard(string labelKey, string unitKey, out Border card, out TextBlock label,
        out TextBlock resultText, out Slider? slider, out TextBox box, bool withSlider)
    {
        label = Label(T(labelKey));
        resultText = Tb("—", 15, CInk, FontWeight.SemiBold);

        var top = new DockPanel();
        // The result text is added and docked right before the label is added, so the label fills
        // the remaining width to its left.
        top.Children.Add(resultText);
        DockPanel.SetDock(resultText, Dock.Right);
        top.Children.Add(label);

        // A starting text of "3" and a slider value of 3 match the map length that ResetState
        // restores.
        box = Input("3");
        box.Width = 110;
        box.HorizontalAlignment = HorizontalAlignment.Left;

        // The 0.1–20 range matches the clamp used in WireEvents and RefreshAll whenever a map
        // length is pushed into the slider.
        slider = new Slider { Minimum = 0.1, Maximum = 20, Value = 3, TickFrequency = 0.5, IsSnapToTickEnabled = false, Foreground = B(CAccent), Margin = new Thickness(0, 2, 0, 0) };

        var stack = V(6);
        stack.Children.Add(top);
        stack.Children.Add(box);
        if (withSlider) stack.Children.Add(slider);

        card = new Border
        {
            Background = B(CSurfaceAlt),
            BorderBrush = B(CLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = stack
        };
        return card;
    }

    private Control BuildRealCard()
    {
        _realCardLabel = Label(T("input.real"), 11.5);
        _realResultText = Tb("—", 15, CInk, FontWeight.SemiBold);
        var top = new DockPanel();
        top.Children.Add(_realResultText);
        DockPanel.SetDock(_realResultText, Dock.Right);
        top.Children.Add(_realCardLabel);

        _realBox = Input("3");
        // The item order (km, m, cm) is the index mapping that SyncUnitDisplay relies on: 0 is km,
        // 1 is m and 2 is cm.
        _unitBox = new ComboBox
        {
            FontSize = 12.5,
            Background = B(CSurface),
            Foreground = B(CInk),
            BorderBrush = B(CLineStrong),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 6),
            MinHeight = 34,
            Width = 92,
            ItemsSource = new[] { T("unit.km"), T("unit.m"), T("unit.cm") },
            SelectedIndex = 0
        };
        // Subscribed after the initializer has set SelectedIndex, so the initial selection does
        // not fire a refresh before the other widgets exist. On a change the unit key is updated
        // first, then syncInputs rewrites the real box from RealCm in the new unit. The distance
        // is converted, not reinterpreted.
        _unitBox.SelectionChanged += (_, _) => { SyncUnitDisplay(); RefreshAll(syncInputs: true); };

        var row = H(8);
        row.Children.Add(_realBox);
        row.Children.Add(_unitBox);

        var stack = V(6);
        stack.Children.Add(top);
        stack.Children.Add(row);
        _realCard = new Border
        {
            Background = B(CSurfaceAlt),
            BorderBrush = B(CLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = stack
        };
        return _realCard;
    }

    private Control BuildScaleCard()
    {
        _scaleCardLabel = Label(T("input.scale"), 11.5);
        _scaleResultText = Tb("—", 15, CInk, FontWeight.SemiBold);
        var top = new DockPanel();
        top.Children.Add(_scaleResultText);
        DockPanel.SetDock(_scaleResultText, Dock.Right);
        top.Children.Add(_scaleCardLabel);

        // Holds the denominator N of the scale 1 : N; the prefix text sits in front of it in the
        // same row.
        _nBox = Input("100000");
        var prefix = Tb(T("input.nPrefix"), 13, CInkDim, FontWeight.SemiBold);
        var row = H(8);
        row.Children.Add(prefix);
        row.Children.Add(_nBox);

        var stack = V(6);
        stack.Children.Add(top);
        stack.Children.Add(row);
        _scaleCard = new Border
        {
            Background = B(CSurfaceAlt),
            BorderBrush = B(CLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = stack
        };
        return _scaleCard;
    }

    // ----------------------------------------------------------- middle column

    private Control BuildMiddle()
    {
        // The ruler shares the data, the state object and the text lookup. RefreshAll later
        // replaces State with a clone and calls Refresh, and it reads Segment, PxPerCm and
        // MaxBarWidth back from the ruler.
        _ruler = new ScaleRuler
        {
            Data = _data,
            State = _state,
            T = T,
            Height = 470,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var rulerCard = Card(_ruler);
        rulerCard.Padding = new Thickness(6);
        return rulerCard;
    }

    // ----------------------------------------------------------- right column

    private Control BuildRight()
    {
        var panel = V(10);
        panel.Children.Add(SectionTitle(T("forms.title")));

        _digitalText = Tb("", 16, CAccentDark, FontWeight.SemiBold);
        _verbalText = Tb("", 12, CInk);
        _segmentText = Tb("", 12, CInk);

        var forms = V(8);
        forms.Children.Add(FormRow(T("forms.digital"), _digitalText));
        forms.Children.Add(FormRow(T("forms.verbal"), _verbalText));
        forms.Children.Add(FormRow(T("forms.segment"), _segmentText));
        panel.Children.Add(forms);

        panel.Children.Add(Divider());

        _stepsToggle = Btn(T("steps.show"));
        _stepsToggle.Click += (_, _) => ToggleSteps();
        var stepsHeader = new DockPanel();
        DockPanel.SetDock(_stepsToggle, Dock.Right);
        stepsHeader.Children.Add(_stepsToggle);
        stepsHeader.Children.Add(SectionTitle(T("steps.title")));
        panel.Children.Add(stepsHeader);
        // Hidden until ToggleSteps runs. BuildSteps still refills it on every refresh, so the
        // steps are current when it is opened.
        _stepsPanel = V(4);
        _stepsPanel.IsVisible = false;
        panel.Children.Add(_stepsPanel);

        panel.Children.Add(Divider());
        panel.Children.Add(SectionTitle(T("grade.title")));
        // The chip's child text block is replaced with the current grade name on each refresh.
        _gradeChip = Chip("", CAccentSoft, CAccentDark, 8);
        _gradeChip.HorizontalAlignment = HorizontalAlignment.Left;
        _gradeTitle = Tb("", 13, CInk, FontWeight.SemiBold);
        _gradeNote = Tb("", 11.5, CInkDim);
        _gradeRule = Tb(T("grade.rule"), 11, CAccentDark, FontWeight.SemiBold);
        var grade = V(6);
        grade.Children.Add(_gradeChip);
        grade.Children.Add(_gradeNote);
        grade.Children.Add(_gradeRule);
        panel.Children.Add(grade);

        panel.Children.Add(Divider());
        panel.Children.Add(SectionTitle(T("pit.title")));
        var pit = V(4);
        pit.Children.Add(Tb(T("pit.1"), 11, CInkDim));
        pit.Children.Add(Tb(T("pit.2"), 11, CInkDim));
        pit.Children.Add(Tb(T("pit.3"), 11, CInkDim));
        panel.Children.Add(pit);

        var scroll = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(14), Child = panel },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        return Card(scroll);
    }

    /// <summary>
    /// Two-column row with a fixed 62-pixel name column. The value block is placed into the grid
    /// directly, so later text changes to it show up in this row.
    /// </summary>
    private Control FormRow(string name, TextBlock value)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(62)));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var nm = Tb(name, 11, CInkFaint);
        Grid.SetColumn(nm, 0);
        g.Children.Add(nm);
        Grid.SetColumn(value, 1);
        g.Children.Add(value);
        return g;
    }

    // ----------------------------------------------------------- bottom area

    private Control SectionTitle(string text) => Tb(text, 12.5, CInk, FontWeight.SemiBold);

    private Control BuildBottom()
    {
        var grid = new Grid { Margin = new Thickness(16, 4, 16, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12)));
        // The practice card takes 1.4 shares of width against 1 for the field-measurement card.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)));

        // ---- Field measurement ----
        var field = V(8);
        field.Children.Add(SectionTitle(T("field.title")));
        field.Children.Add(Tb(T("field.hint"), 10.5, CInkFaint));
        _landmarkBox = new ComboBox
        {
            FontSize = 12.5,
            Background = B(CSurface),
            Foreground = B(CInk),
            BorderBrush = B(CLineStrong),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(10, 6),
            MinHeight = 34,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Combo items follow the order of _data.Landmarks, which is why RefreshField can index
        // Landmarks by SelectedIndex.
        foreach (var lm in _data.Landmarks) _landmarkBox.Items.Add(T(lm.NameKey));
        _landmarkBox.SelectedIndex = 0;
        // Attached after SelectedIndex is set, so the initial selection does not call RefreshField
        // before the ruler exists.
        _landmarkBox.SelectionChanged += (_, _) => RefreshField();
        field.Children.Add(_landmarkBox);
        _landmarkResult = Tb("", 14, CSuccess, FontWeight.SemiBold);
        field.Children.Add(_landmarkResult);
        var fieldCard = Card(field);
        Grid.SetColumn(fieldCard, 0);
        grid.Children.Add(fieldCard);
        // ---- Practice ----
        var quiz = V(8);
        // Starts at zero here; NewQuiz and CheckQuiz rewrite it from _streak.
        _quizStreak = Tb(TF("quiz.streak", 0), 11, CAccentDark, FontWeight.SemiBold);
        var quizHeader = new DockPanel();
        DockPanel.SetDock(_quizStreak, Dock.Right);
        quizHeader.Children.Add(_quizStreak);
        quizHeader.Children.Add(SectionTitle(T("quiz.title")));
        quiz.Children.Add(quizHeader);
        _quizPrompt = Tb("", 12, CInk);
        quiz.Children.Add(_quizPrompt);
        _quizUnit = Tb("", 10.5, CInkFaint);
        quiz.Children.Add(_quizUnit);
        var row = H(8);
        _quizInput = Input("");
        _quizInput.Width = 140;
        _quizCheck = Btn(T("quiz.check"), primary: true);
        _quizNext = Btn(T("quiz.next"));
        _quizCheck.Click += (_, _) => CheckQuiz();
        _quizNext.Click += (_, _) => NewQuiz();
        row.Children.Add(_quizInput);
        row.Children.Add(_quizCheck);
        row.Children.Add(_quizNext);
        quiz.Children.Add(row);
        _quizFeedback = Tb("", 12, CInkDim, FontWeight.SemiBold);
        quiz.Children.Add(_quizFeedback);
        _quizSteps = V(2);
        quiz.Children.Add(_quizSteps);
        var quizCard = Card(quiz);
        Grid.SetColumn(quizCard, 2);
        grid.Children.Add(quizCard);

        return grid;
    }

    // ================================================================== Events

    private void WireEvents()
    {
        _btnReal!.Click += (_, _) => SetMode(SolveMode.Real);
        _btnMap!.Click += (_, _) => SetMode(SolveMode.Map);
        _btnScale!.Click += (_, _) => SetMode(SolveMode.Scale);

        // Dragging the slider writes MapCm, then mirrors the value into the map box under
        // _suppress so the box's TextChanged handler returns early. The refresh uses syncInputs:
        // false, so the slider is not set back to a value during the drag.
        _mapSlider!.ValueChanged += (_, e) =>
        {
            if (_suppress) return;
            _state.MapCm = e.NewValue;
            _suppress = true;
            _mapBox!.Text = ScaleMath.Num(_state.MapCm);
            _suppress = false;
            RefreshAll(syncInputs: false);
        };

        _mapBox!.TextChanged += (_, _) =>
        {
            // Typing a map length stores it and moves the slider to the clamped value under
            // _suppress. Typing 25, for example, gives MapCm 25 and slider 20. Without the guard,
            // the slider handler would overwrite MapCm with 20.
            OnTextInput(_mapBox, v => _state.MapCm = v, v =>
            {
                _suppress = true;
                _mapSlider!.Value = Math.Clamp(v, 0.1, 20);
                _suppress = false;
            });
        };
        // The real distance is parsed by ScaleMath.TryParseReal in the currently chosen unit
        // rather than by OnTextInput, so the state always receives centimetres. Text that does not
        // parse leaves the state unchanged.
        _realBox!.TextChanged += (_, _) =>
        {
            if (_suppress) return;
            if (ScaleMath.TryParseReal(_realBox.Text ?? "", _realUnit, out var v))
            {
                _state.RealCm = v;
                RefreshAll(syncInputs: false);
            }
        };
        _nBox!.TextChanged += (_, _) => OnTextInput(_nBox, v => _state.N = v, null);

        // Enter in the answer box grades the answer, the same as pressing the check button.
        _quizInput!.KeyDown += (_, e) => { if (e.Key == Key.Enter) CheckQuiz(); };
    }

    /// <summary>
    /// Shared parse path for the map and scale boxes. Commas are removed before parsing, so
    /// "100,000" becomes 100000 but "1,5" becomes 15. Parsing uses the invariant culture. Negative,
    /// NaN and infinite values are ignored and leave the state as it was, while zero is accepted.
    /// After apply and the optional extra step, a refresh runs without rewriting the boxes, so the
    /// user's own text stays in place while they type.
    /// </summary>
    private void OnTextInput(TextBox box, Action<double> apply, Action<double>? extra)
    {
        if (_suppress) return;
        var t = (box.Text ?? "").Replace(",", "").Trim();
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
        if (v < 0 || double.IsNaN(v) || double.IsInfinity(v)) return;
        apply(v);
        extra?.Invoke(v);
        RefreshAll(syncInputs: false);
    }

    // ================================================================== Mode

    private void SetMode(SolveMode mode, bool initial = false)
    {
        _state.Mode = mode;
        if (!initial) ScaleMath.Solve(_state);
        UpdateModeButtons();
        RefreshAll(syncInputs: true);
    }

    /// <summary>
    /// Highlights the mode button, the input card and the result text that match the current mode,
    /// and resets the other two of each to the neutral style.
    /// </summary>
    private void UpdateModeButtons()
    {
        StyleMode(_btnReal!, _state.Mode == SolveMode.Real);
        StyleMode(_btnMap!, _state.Mode == SolveMode.Map);
        StyleMode(_btnScale!, _state.Mode == SolveMode.Scale);
        StyleCard(_mapCard!, _state.Mode == SolveMode.Map);
        StyleCard(_realCard!, _state.Mode == SolveMode.Real);
        StyleCard(_scaleCard!, _state.Mode == SolveMode.Scale);
        _mapResultText!.Foreground = B(_state.Mode == SolveMode.Map ? CAccentDark : CInk);
        _realResultText!.Foreground = B(_state.Mode == SolveMode.Real ? CAccentDark : CInk);
        _scaleResultText!.Foreground = B(_state.Mode == SolveMode.Scale ? CAccentDark : CInk);
    }

    private void StyleMode(Button b, bool active)
    {
        b.Background = B(active ? CAccent : CSurface);
        b.BorderBrush = B(active ? CAccent : CLineStrong);
        b.BorderThickness = new Thickness(active ? 0 : 1);
        // Only buttons whose content is a TextBlock get their text recoloured. Btn always creates
        // that kind of content.
        if (b.Content is TextBlock t) t.Foreground = B(active ? Colors.White : CInk);
    }

    private static void StyleCard(Border card, bool active)
    {
        // A fixed light-blue fill marks the active card; the border also thickens from 1 to 1.5.
        card.Background = B(active ? Color.Parse("#F0F5FF") : CSurfaceAlt);
        card.BorderBrush = B(active ? CAccent : CLine);
        card.BorderThickness = new Thickness(active ? 1.5 : 1);
    }

    // =============================================================== Actions

    private void ApplyPreset(PresetItem p)
    {
        _state.N = p.N;
        ScaleMath.Solve(_state);
        RefreshAll(syncInputs: true);
    }

    /// <summary>
    /// Restores a consistent triple: 3 cm on the map at 1 : 100000 is 300000 cm in reality, since 3
    /// × 100000 = 300000.
    /// </summary>
    private void ResetState()
    {
        _state.MapCm = 3;
        _state.N = 100000;
        _state.RealCm = 300000;
        ScaleMath.Solve(_state);
        RefreshAll(syncInputs: true);
    }

    private void SyncUnitDisplay()
    {
        var idx = _unitBox!.SelectedIndex;
        // Any index other than 1 or 2, including -1 when nothing is selected, falls back to
        // kilometres.
        _realUnit = idx switch { 1 => "unit.m", 2 => "unit.cm", _ => "unit.km" };
    }

    /// <summary>
    /// Central update. It solves the state, optionally rewrites the editable boxes under _suppress,
    /// then rewrites mode styling, result texts, scale forms, grade, ruler, steps and the landmark
    /// line. Handlers that react to typing pass syncInputs: false, so they do not overwrite the
    /// text being edited.
    /// </summary>
    private void RefreshAll(bool syncInputs)
    {
        ScaleMath.Solve(_state);
        if (syncInputs)
        {
            _suppress = true;
            _mapBox!.Text = ScaleMath.Num(_state.MapCm);
            _mapSlider!.Value = Math.Clamp(_state.MapCm, 0.1, 20);
            _nBox!.Text = ScaleMath.FormatN(_state.N);
            // RealCm is shown in the unit picked in _unitBox. The result label below instead uses
            // whatever unit HumanReal picks.
            _realBox!.Text = ScaleMath.Num(ScaleMath.ToUnit(_state.RealCm, _realUnit));
            _suppress = false;
        }
        UpdateModeButtons();
        _mapResultText!.Text = $"{ScaleMath.Num(_state.MapCm)} {T("unit.cm")}";
        var (dispReal, realUnitKey) = ScaleMath.HumanReal(_state.RealCm);
        _realResultText!.Text = $"{ScaleMath.Num(dispReal)} {T(realUnitKey)}";
        _scaleResultText!.Text = $"1 : {ScaleMath.FormatN(_state.N)}";
        _digitalText!.Text = ScaleMath.Digital(_state.N);
        _verbalText!.Text = TF("forms.verbalTpl", ScaleMath.VerbalDistance(_state.N, T));
        _segmentText!.Text = TF("forms.segmentDesc", ScaleMath.SegmentLabel(_ruler!.Segment.MetersPerDiv), _ruler!.Segment.DivCount);

        // The grade key is also used as a prefix: key + "Note" names the explanatory text for that
        // grade.
        var gradeKey = ScaleMath.GradeKey(_state.N);
        _gradeTitle!.Text = T(gradeKey);
        _gradeChip!.Child = Tb(T(gradeKey), 11, CAccentDark, FontWeight.SemiBold);
        _gradeNote!.Text = T(gradeKey + "Note");
        _gradeRule!.Text = T("grade.rule");

        // The ruler receives _state.Clone() rather than the live object, and is then redrawn from
        // it.
        _ruler!.State = _state.Clone();
        _ruler.Refresh();
        // Written again after Refresh, so the segment text reads the ruler's Segment as it stands
        // after the ruler has taken the new state.
        _segmentText!.Text = TF("forms.segmentDesc", ScaleMath.SegmentLabel(_ruler.Segment.MetersPerDiv), _ruler.Segment.DivCount);
        BuildSteps();
        RefreshField();
    }

    /// <summary>
    /// Rebuilds five text lines that describe the current calculation. The formula key and the
    /// substituted formula depend on the mode: Real uses map × N, Map uses real ÷ N, and Scale uses
    /// real ÷ map. The fourth line (index 3), the result, is highlighted.
    /// </summary>
    private void BuildSteps()
    {
        _stepsPanel!.Children.Clear();
        string mapStr = ScaleMath.Num(_state.MapCm);
        string rcmStr = ScaleMath.Num(_state.RealCm);
        string nStr = ScaleMath.FormatN(_state.N);
        var (hVal, hKey) = ScaleMath.HumanReal(_state.RealCm);

        // In Real mode the result is shown in HumanReal's unit; in Map mode it is in centimetres;
        // in Scale mode it is the ratio.
        string targetStr = _state.Mode switch
        {
            SolveMode.Real => ScaleMath.Num(hVal) + " " + T(hKey),
            SolveMode.Map => ScaleMath.Num(_state.MapCm) + " " + T("unit.cm"),
            _ => "1 : " + ScaleMath.FormatN(_state.N),
        };

        string formulaKey = _state.Mode switch
        {
            SolveMode.Real => "steps.2.formulaReal",
            SolveMode.Map => "steps.2.formulaMap",
            _ => "steps.2.formulaScale",
        };

        string formulaStr = _state.Mode switch
        {
            SolveMode.Real => mapStr + " cm × " + nStr,
            SolveMode.Map => rcmStr + " cm ÷ " + nStr,
            _ => rcmStr + " cm ÷ " + mapStr + " cm",
        };

        var lines = new List<string>
        {
            T("steps.1.unify"),
            T(formulaKey),
            TF("steps.3.substitute", formulaStr),
            TF("steps.4.result", targetStr),
            T("steps.5.convert")
        };

        int idx = 0;
        foreach (var l in lines)
        {
            _stepsPanel!.Children.Add(Tb(l, 11, idx == 3 ? CAccentDark : CInkDim, idx == 3 ? FontWeight.SemiBold : null));
            idx++;
        }
    }

    private void ToggleSteps()
    {
        _stepsOpen = !_stepsOpen;
        _stepsPanel!.IsVisible = _stepsOpen;
        _stepsToggle!.Content = Tb(T(_stepsOpen ? "steps.hide" : "steps.show"), 12.5, CInk, FontWeight.SemiBold);
    }

    /// <summary>
    /// Converts the selected landmark's length in metres to centimetres, then to a map length at
    /// the current denominator, then to pixels at the ruler's density. Wider than the ruler's
    /// MaxBarWidth is flagged too long in the danger colour. Under one pixel is flagged too short
    /// in the warning colour. Otherwise the map length is shown in green.
    /// </summary>
    private void RefreshField()
    {
        var lmIdx = _landmarkBox!.SelectedIndex;
        // Returns when nothing is selected (index -1) or the index is beyond the landmark list,
        // leaving the previous text in place.
        if (lmIdx < 0 || lmIdx >= _data.Landmarks.Count) return;
        var mapCm = ScaleMath.RealToMapCm(_data.Landmarks[lmIdx].Meters * ScaleMath.CmPerM, _state.N);
        var barPx = ScaleMath.CmToPx(mapCm, _ruler!.PxPerCm);
        var (disp, key) = ScaleMath.HumanReal(mapCm);
        string note;
        if (barPx > _ruler.MaxBarWidth) note = TF("field.mapLength", ScaleMath.Num(disp) + " " + T(key)) + " · " + T("field.tooLong");
        else if (barPx < 1) note = TF("field.mapLength", ScaleMath.Num(disp) + " " + T(key)) + " · " + T("field.tooShort");
        else note = TF("field.mapLength", ScaleMath.Num(disp) + " " + T(key));
        _landmarkResult!.Text = note;
        _landmarkResult.Foreground = B(barPx > _ruler.MaxBarWidth ? CDanger : barPx < 1 ? CWarn : CSuccess);
    }

    /// <summary>
    /// Draws a new question and clears the answer, feedback and steps. The answered flag is reset
    /// so CheckQuiz will grade again, and the streak carries over.
    /// </summary>
    private void NewQuiz()
    {
        _quiz = ScaleMath.GenerateQuiz(_rnd, T);
        _quizAnswered = false;
        _quizInput!.Text = "";
        _quizFeedback!.Text = "";
        _quizSteps!.Children.Clear();
        // PromptArgs is passed as the whole params array, so its elements fill the prompt's
        // placeholders in order.
        _quizPrompt!.Text = TF(_quiz.PromptKey, _quiz.PromptArgs);
        _quizUnit!.Text = TF("quiz.unit", T(_quiz.AnswerUnitKey));
        _quizStreak!.Text = TF("quiz.streak", _streak);
    }

    /// <summary>
    /// Grades the typed answer once per question.
    /// </summary>
    private void CheckQuiz()
    {
        if (_quizAnswered) return;
        // Input that does not parse shows the wrong message but returns before the streak is reset
        // and the question is marked answered, so the user can correct it and check again.
        if (!double.TryParse((_quizInput!.Text ?? "").Replace(",", "").Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var ans))
        {
            _quizFeedback!.Text = T("quiz.wrong");
            _quizFeedback.Foreground = B(CDanger);
            return;
        }
        // A correct answer adds one to the streak. A wrong one resets it to zero and reveals the
        // worked steps.
        if (ScaleMath.CheckAnswer(_quiz, ans))
        {
            _streak++;
            _quizFeedback!.Text = T("quiz.correct");
            _quizFeedback.Foreground = B(CSuccess);
        }
        else
        {
            _streak = 0;
            _quizFeedback!.Text = T("quiz.wrong");
            _quizFeedback.Foreground = B(CDanger);
            ShowQuizSteps();
        }
        _quizAnswered = true;
        _quizStreak!.Text = TF("quiz.streak", _streak);
    }

    /// <summary>
    /// Lists the current question's step texts. Any step whose text contains "{0}" is formatted
    /// with the answer and its unit, and a final highlighted line states the result. The
    /// "unit.none" key gives an empty unit, so only the number is shown.
    /// </summary>
    private void ShowQuizSteps()
    {
        _quizSteps!.Children.Clear();
        _quizSteps.Children.Add(Tb(T("quiz.showSteps"), 10.5, CInkFaint, FontWeight.SemiBold));
        foreach (var k in _quiz.StepKeys)
        {
            var raw = T(k);
            if (raw.Contains("{0}"))
                raw = TF(k, ScaleMath.Num(_quiz.Answer) + " " + (_quiz.AnswerUnitKey == "unit.none" ? "" : T(_quiz.AnswerUnitKey)));
            _quizSteps.Children.Add(Tb(raw, 10.5, CInkDim));
        }
        _quizSteps.Children.Add(Tb(TF("steps.4.result", ScaleMath.Num(_quiz.Answer) + " " + (_quiz.AnswerUnitKey == "unit.none" ? "" : T(_quiz.AnswerUnitKey))), 10.5, CAccentDark, FontWeight.SemiBold));
    }

    // ============================================================== Widgets

    internal static SolidColorBrush B(Color c) => new(c);
    /// <summary>
    /// Parses a hex colour string into a new solid brush, like B but starting from text.
    /// </summary>
    internal static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));

    /// <summary>Flat rounded card with a light border.</summary>
    internal static Border Card(Control content, double radius = 14) => new()
    {
        Background = B(CSurface),
        BorderBrush = B(CLine),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(14),
        Child = content,
    };

    /// <summary>
    /// Every text block made here wraps, so long translated strings grow downward inside the
    /// fixed-width columns instead of being cut off.
    /// </summary>
    internal static TextBlock Tb(string text, double size, Color color, FontWeight? weight = null,
        TextAlignment align = TextAlignment.Left) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = B(color),
        FontWeight = weight ?? FontWeight.Normal,
        TextAlignment = align,
        TextWrapping = TextWrapping.Wrap,
    };

    internal static TextBlock Label(string text, double size = 12, Color? color = null) => Tb(text, size, color ?? CInkDim);

    internal static TextBlock H3(string text) => Tb(text, 13.5, CInk, FontWeight.SemiBold);

    internal static Border Chip(string text, Color bg, Color fg, double radius = 8) => new()
    {
        Background = B(bg),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(10, 4),
        Child = Tb(text, 11, fg, FontWeight.SemiBold),
    };

    /// <summary>
    /// The content is always a TextBlock, which lets StyleMode recolour the text when a mode button
    /// changes state.
    /// </summary>
    internal static Button Btn(string text, bool primary = false) => new()
    {
        Content = Tb(text, 12.5, primary ? Colors.White : CInk, FontWeight.SemiBold),
        Background = B(primary ? CAccent : CSurface),
        BorderBrush = B(primary ? CAccent : CLineStrong),
        BorderThickness = new Thickness(primary ? 0 : 1),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(12, 7),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Cursor = new Cursor(StandardCursorType.Hand),
    };

    internal static TextBox Input(string text = "") => new()
    {
        Text = text,
        FontSize = 12.5,
        Background = B(CSurface),
        Foreground = B(CInk),
        BorderBrush = B(CLineStrong),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(10, 7),
        VerticalContentAlignment = VerticalAlignment.Center,
        MinHeight = 34,
    };

    /// <summary>
    /// A thin line with 10 pixels of space above and below, used to separate sections within a
    /// column.
    /// </summary>
    internal static Border Divider(double h = 1) => new() { Background = B(CLine), Height = h, Margin = new Thickness(0, 10, 0, 10) };

    /// <summary>
    /// Vertical stack with the given gap between children.
    /// </summary>
    internal static StackPanel V(double spacing = 8) => new() { Orientation = Orientation.Vertical, Spacing = spacing };
    /// <summary>
    /// Horizontal stack with its children centred vertically, used for label-and-box rows.
    /// </summary>
    internal static StackPanel H(double spacing = 8) => new() { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
}

/*
 * Runs a WPF annotation window. Its canvas takes free pen strokes, lines, rectangles and text. It
 * also runs one of two measuring functions: two-click slope measures, or a structural axis made of
 * start, end and quarter lines with movable measure lines. Each left click goes through
 * MainCanvas_MouseLeftButtonDown, which calls the function handler when no tool is chosen and
 * otherwise the tool's handler; mouse moves go through MainCanvas_MouseMove to preview, drag or
 * resize, and releasing the button ends drags. Shapes are held both as canvas children and in
 * parallel lists and fields, so several code paths must keep a list and the canvas in step, and
 * ClearCanvas resets them together. An image can be loaded under the drawings, rotated, and saved
 * cropped to its bounds, while the chosen color is kept in a small text file in the local
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Scopemate.Models;
using ScopemateShared.Models;
using Serilog;

namespace Annotator
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    internal sealed partial class AnnotationWindow : Window, INotifyPropertyChanged
    {
        // Les colors.dat se trouvent dans C:\Users\[USER]\AppData\Local
        private readonly string COLOR_FILE = "colors.dat";
        /// <summary>
        /// Raised by SaveAndClose once the session is over. The field is private, so callers attach
        /// and detach through AddFinishedHandler and RemoveFinishedHandler.
        /// </summary>
        private EventHandler CloseRequested;
        /// <summary>
        /// Indique si le premier point (mesure de pente) ou la première ligne (axe structurel) est placé.
        /// </summary>
        private bool _firstPointPlaced;
        /// <summary>
        /// Indique si la ligne de fin de l'axe structurel est placée.
        /// </summary>
        private bool _endLinePlaced;
        /// <summary>
        /// While true, MainCanvas_MouseMove makes the axis start line follow the pointer. A click
        /// on the line sets it, and MainCanvas_MouseLeftButtonUp clears it.
        /// </summary>
        private bool _movingStartLine;
        /// <summary>
        /// Same role as _movingStartLine, for the axis end line.
        /// </summary>
        private bool _movingEndLine;
        /// <summary>
        /// Shared by both functions: in axis mode these hold the start and end clicks, in slope
        /// mode the first and second points. Switching function clears the canvas before they are
        /// reused.
        /// </summary>
        private Point _middleLineStart;
        private Point _middleLineEnd;
        /// <summary>
        /// The measure line being dragged along X. Its label is found at the same index in
        /// _additionalTextBoxes and stored next to it; both are null when nothing is selected.
        /// </summary>
        private Line _selectedMeasureLine;
        private TextBlockWithYPos _selectedMeasureLabel;
        /// <summary>
        /// Le <see cref="TextBlock"/> qui est actuellement déplacé dans le canvas.
        /// </summary>
        private TextBlock _currentTextBox = null;
        /// <summary>
        /// When false, a left press on the window starts a window drag in
        /// RootWindow_MouseLeftButtonDown.
        /// </summary>
        private bool _drawingEnabled;
        /// <summary>
        /// Foreground for the buttons of inactive tools. InitializePaint sets it to white, and it
        /// stays null until the window has loaded.
        /// </summary>
        private SolidColorBrush _foreground = null;
        /// <summary>
        /// Current drawing color used for new shapes, text, dots and labels. It is set from the
        /// color picker and from the saved color file.
        /// </summary>
        private Color _fontColor;
        /// <summary>
        /// Which measuring function canvas clicks drive: slope measure or structural axis.
        /// </summary>
        private FunctionsEnum _function;
        /// <summary>
        /// Active tool. With None, clicks reach the measuring function; with any other value,
        /// clicks go to that tool's handler.
        /// </summary>
        private ToolEnum _tool = ToolEnum.None;
        /// <summary>
        /// Which end of SelectedLine follows the pointer while the line tool drags it.
        /// </summary>
        private LineEnum _currentLineEnd = LineEnum.None;
        /// <summary>
        /// Pending line-tool points. A start without an end means a line is being traced and
        /// previewed with _tempLine.
        /// </summary>
        private Point? _startPoint = null;
        private Point? _endPoint = null;
        /// <summary>
        /// Line picked by the line tool so that one of its ends can be dragged.
        /// </summary>
        private Line _selectedLine;
        /// <summary>
        /// Start dot of the slope measure in progress. FinishMeasure bundles it into the
        /// _canvasLines entry.
        /// </summary>
        private Ellipse _point = null;
        /// <summary>
        /// Free pen stroke being drawn. _lastPoint is where its figure starts, and _isFreeDrawing
        /// stays true from the press until the button is released.
        /// </summary>
        private Path _currentPath;
        private Point _lastPoint;
        private bool _isFreeDrawing = false;
        /// <summary>
        /// Loaded image shown under the drawings. ClearCanvas puts it back at index 0 while
        /// EditingImage is true.
        /// </summary>
        private Image _displayedImage = null;
        private bool _editingImage = false;
        /// <summary>
        /// Le <see cref="TextBlockWithYPos"/> actuellement choisi.
        /// </summary>
        private TextBlockWithYPos _currentTextBlock = null;
        /// <summary>
        /// Callback that shows the license window. When it is null, LicenseButtonVisibility
        /// collapses the license button.
        /// </summary>
        private Func<bool> _showLicenseWindow;
        /// <summary>
        /// Le <see cref="ComboBox"/> utilisé pour changer la valeur de l'axe structurel.
        /// </summary>
        private ComboBox _mathYTextBox = null;
        /// <summary>
        /// Host window shown by AccesNVues. SetParentWindow must supply it before that button is
        /// used, or an error message is shown.
        /// </summary>
        private HostWindow _viewer = null;
        /// <summary>
        /// Save target for the edited image. A null or empty value makes SaveAndClose ask for one
        /// with a file dialog.
        /// </summary>
        private string _imagePath;
        private string _lastSavedPath;
        /// <summary>
        /// Backing delegate for the explicitly implemented INotifyPropertyChanged event.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// One entry per finished slope measure: the line, its slope label, the start dot and the
        /// end dot. Erasing the line or the label removes all four together.
        /// </summary>
        private readonly List<Tuple<Line, TextBlock, Ellipse, Ellipse>> _canvasLines = new List<Tuple<Line, TextBlock, Ellipse, Ellipse>>();
        /// <summary>
        /// Vertical measure lines of the axis. The label of the line at index i is
        /// _additionalTextBoxes[i], and adding, erasing and rebuilding all rely on that pairing.
        /// </summary>
        private readonly List<Line> _measureLines = new List<Line>();
        private readonly List<TextBlockWithYPos> _additionalTextBoxes = new List<TextBlockWithYPos>();
        /// <summary>
        /// Axis lines at one quarter, one half and three quarters of the way from start to end. The
        /// entries stay null until PlaceEndLine fills them.
        /// </summary>
        private readonly Line[] _quarterLines = new Line[3];
        /// <summary>
        /// Preview of the line-tool segment while only its start is placed.
        /// </summary>
        private readonly Line _tempLine = new Line();
        /// <summary>
        /// Labels drawn at half the canvas height beside the axis start and end lines. PlaceEndLine
        /// colors and adds them, and MoveStartLine and MoveEndLine keep them next to their lines.
        /// </summary>
        private readonly TextBlock _startLabel = new TextBlock { Text = "Début", FontSize = 24d };
        private readonly TextBlock _endLabel = new TextBlock { Text = "Fin", FontSize = 24d };
        private readonly TextBlock _middleLabel = new TextBlock { Text = "Milieu", FontSize = 24d };
        /// <summary>
        /// Axis start and end lines. Each placement replaces them with new Line objects, so the
        /// click handler is detached from the old object first.
        /// </summary>
        private Line _startLine = new Line();
        private Line _endLine = new Line();
        /// <summary>
        /// Finished rectangles, used by the eraser and when detaching handlers on clear.
        /// </summary>
        private readonly List<Rectangle> _rectangles = new List<Rectangle>();
        /// <summary>
        /// Pen strokes, searched by the eraser in RemovePathNearPoint.
        /// </summary>
        private readonly List<Path> _paths = new List<Path>();
        /// <summary>
        /// Finished line-tool segments.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Holds the rectangle in progress (start point, end point and a reused preview) and the
        /// rectangle selected for resizing, together with its grabbed edge.
        /// </summary>
        private readonly RectangleSelection _rectangleSelection = new RectangleSelection();
        /// <summary>
        /// Backs SlopeText and holds the last measured slope. Changes raise PropertyChanged.
        /// </summary>
        private string _slopeText = "ScopeMate";
        /// <summary>
        /// Preview of the slope line from the first point to the pointer. FollowMousePosition moves
        /// it, and FinishMeasure or a cancel takes it off the canvas.
        /// </summary>
        private readonly Line tempRefFinal = new Line();

        /// <summary>
        /// The rest of the setup runs in InitializePaint once the window has raised Loaded.
        /// </summary>
        internal AnnotationWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
            StateChanged += MainWindow_StateChanged;
            Log.Information("Opened MainWindow");
        }

        /// <summary>
        /// Handlers added here run when SaveAndClose raises CloseRequested.
        /// </summary>
        internal void AddFinishedHandler(EventHandler action)
        {
            CloseRequested += action;
        }

        internal void RemoveFinishedHandler(EventHandler action)
        {
            CloseRequested -= action;
        }

        private bool DrawingEnabled
        {
            get => _drawingEnabled;
            set => _drawingEnabled = value;
        }

        private SolidColorBrush DefaultForeground
        {
            get => _foreground;
            set => _foreground = value;
        }

        private Color FontColor
        {
            get => _fontColor;
            set => _fontColor = value;
        }

        internal FunctionsEnum GetCurrentFunction() => _function;

        /// <summary>
        /// Also raises a change for OtherModeName, since that text depends on the function.
        /// </summary>
        internal void SetCurrentFunction(FunctionsEnum function)
        {
            _function = function;
            RaisePropertyChanged(nameof(OtherModeName));
            Log.Information("Function set to {Function}", _function);
        }

        private ToolEnum CurrentTool
        {
            get => _tool;
            set => _tool = value;
        }

        private List<Rectangle> Rectangles => _rectangles;
        private List<Line> Lines => _lines;

        private LineEnum CurrentLineEnd
        {
            get => _currentLineEnd;
            set => _currentLineEnd = value;
        }

        private Point? LineStartPoint
        {
            get => _startPoint;
            set => _startPoint = value;
        }

        private Point? LineEndPoint
        {
            get => _endPoint;
            set => _endPoint = value;
        }

        private Line SelectedLine
        {
            get => _selectedLine;
            set => _selectedLine = value;
        }

        /// <summary>
        /// Le texte de la dernière pente mesurée.
        /// </summary>
        private string SlopeText
        {
            get => _slopeText;
            set
            {
                _slopeText = value;
                RaisePropertyChanged(nameof(SlopeText));
            }
        }

        /// <summary>
        /// Le nom de la fonction de l'outil des mesures opposée à celui présentement utilisé.
        /// </summary>
        public string OtherModeName
        {
            // Names the other function, the one the mode toggle switches to.
            get => GetCurrentFunction() == FunctionsEnum.MeasureSlope ? "Axe structurel" : "Mesure de pentes";
        }

        internal HostWindow GetParentWindow() => _viewer;

        internal void SetParentWindow(HostWindow viewer) => _viewer = viewer;

        /// <summary>
        /// True from a successful LoadImage until a successful save, a No answer in SaveAndClose,
        /// or CancelAccessingImage. ClearCanvas and SaveAndClose both read it.
        /// </summary>
        public bool EditingImage
        {
            get => _editingImage;
            private set
            {
                _editingImage = value;
                RaisePropertyChanged(nameof(EditingImage));

                Log.Information("EditingImage set to {Value}", _editingImage);
            }
        }

        internal string GetImagePath() => _imagePath;

        private void SetImagePath(string path) => _imagePath = path;

        internal string GetLastSavedPath() => _lastSavedPath;

        private void SetLastSavedPath(string path) => _lastSavedPath = path;

        /// <summary>
        /// La fonction appelée pour afficher la fenêtre de licence.
        /// </summary>
        public Func<bool> ShowLicenseWindow
        {
            get => _showLicenseWindow;
            set
            {
                _showLicenseWindow = value;
                RaisePropertyChanged(nameof(_showLicenseWindow));
            }

        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e) => InitializePaint();

        private void InitializePaint()
        {
            //Couleur par défaut des boutons
            DefaultForeground = new SolidColorBrush(Colors.White);

            //Default color value
            var customColor = ReadColorDataFile();
            // A null result from ReadColorDataFile (a read or parse failure) falls back to black
            // for both the picker and the drawing color.
            colorPicker.SelectedColor = customColor == null ? Colors.Black : Color.FromRgb(customColor.Item1, customColor.Item2, customColor.Item3);
            FontColor = customColor == null ? Colors.Black : Color.FromRgb(customColor.Item1, customColor.Item2, customColor.Item3);

            // Eleven opacity steps from 0.0 to 1.0. cmbBackgroundOpacity_SelectionChanged turns
            // the selected index back into the value by dividing it by ten, so this list must keep
            // this order and step.
            opacityComboBox.ItemsSource = new List<double> { 0.0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.6, 0.7, 0.8, 0.9, 1.0 };
            opacityComboBox.SelectedIndex = 0;
            opacityComboBox.FontSize = 16;

            // Sizes the window to the screen work area at start-up.
            SetWindowSize();

            //Default state
            SetDrawingEnabled(true);
            // CurrentTool starts as None, so no tool button is highlighted yet.
            RefreshUI();
        }

        public Visibility LicenseButtonVisibility
        {
            get
            {
                // The license button shows only when a ShowLicenseWindow callback was supplied.
                return this.ShowLicenseWindow == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Lorsque la fenêtre MainWindow est maximisée, on redimensionne selon UsefullWorkingArea pour éviter les débordements.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                // The work area is in device-independent units like the window's own size, so the
                // window fits the screen at any display scaling.
                var workingArea = SystemParameters.WorkArea;

                // Ajuster pour éviter de dépasser l'écran
                this.WindowState = WindowState.Normal;
                this.Left = workingArea.Left;
                this.Top = workingArea.Top;
                this.Width = workingArea.Width;
                this.Height = workingArea.Height;
            }
        }

        /// <summary>
        /// Met la fenetre principale à la bonne taille selon écran
        /// Taille visible en fonction de la taille d'écran
        /// </summary>
        private void SetWindowSize()
            => (Left, Top, Width, Height) = (SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

        /// <summary>
        /// Permet de déplacer la fenêtre lorsque le dessin est désactivé.
        /// </summary>
        private void RootWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window is dragged only while drawing is disabled and the left button is still
            // down, which DragMove requires.
            if (sender is Window window && !DrawingEnabled && e.LeftButton == MouseButtonState.Pressed)
            {
                var parentWindow = Window.GetWindow(window);
                parentWindow?.DragMove();
            }
        }

        /// <summary>
        /// Gère le clic gauche dans le canvas selon la fonction et l'outil choisis.
        /// </summary>
        private void MainCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Focusing the canvas lets MainCanvas_KeyDown receive Escape to cancel a pending
                // slope point.
                Keyboard.Focus(drawingCanvas);
                // Both function handlers act only while CurrentTool is None, and the switch below
                // has no case for None. One click therefore drives either a measure or a tool,
                // never both.
                if (GetCurrentFunction() == FunctionsEnum.MeasureSlope)
                {
                    OnMeasureSlope_MouseDown(e);
                }
                else if (GetCurrentFunction() == FunctionsEnum.MiddleLine && CurrentTool == ToolEnum.None)
                {
                    OnMiddleLine_MouseDown(e);
                }

                switch (CurrentTool)
                {
                    case ToolEnum.Pen:
                        OnPenTool_MouseDown(e);
                        break;
                    case ToolEnum.Text:
                        AddTextBox(e);
                        break;
                    case ToolEnum.Rectangle:
                        OnRectangleTool_MouseDown(e);
                        break;
                    case ToolEnum.Line:
                        OnLineTool_MouseDown(e);
                        break;
                    case ToolEnum.Eraser:
                        RemoveConnectedLines(e);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling canvas click");
                ShowError("Une erreur est survenue lors du clic dans le canevas. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        private void MainCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            // Gives the canvas keyboard focus at load, so Escape works before any click.
            Keyboard.Focus(sender as Canvas);
            Log.Information("Canvas loaded");
        }

        /// <summary>
        /// Enlève les traits libres qui passent par l'endroit cliqué.
        /// </summary>
        /// <param name="e"></param>
        private void RemoveConnectedLines(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(drawingCanvas);
            RemovePathNearPoint(position);
        }

        /// <summary>
        /// Fait les actions lors de l'appuie sur l'outil Pen. Modifie le Path pour cela.
        /// </summary>
        private void OnPenTool_MouseDown(MouseButtonEventArgs e)
        {
            // The stroke starts with an empty geometry. The first MouseMove adds a figure
            // beginning at _lastPoint, and each later move appends a segment to it.
            _isFreeDrawing = true;
            _lastPoint = e.GetPosition(drawingCanvas);  // Store the starting point
            _currentPath = new Path
            {
                Stroke = FontColorBrush(),
                StrokeThickness = 2,
                Data = new PathGeometry()
            };
            // Keeping the stroke in _paths as well as on the canvas lets the eraser find it later.
            drawingCanvas.Children.Add(_currentPath);
            _paths.Add(_currentPath);  // Track the path
        }

        /// <summary>
        /// Fonction de gestion du lancement du trac de ligne de l'outil de ligne.
        /// Assure d'exclure le cas in cela est déjà en cours.
        /// </summary>
        private void OnLineTool_MouseDown(MouseButtonEventArgs e)
        {
            // The first click sets the start point. A click while a start is pending creates the
            // final line.
            if (!LineStartPoint.HasValue)
            {
                StartDrawingLine(e);
            }
            else
            {
                ContinueDrawingLine(e);
            }
        }

        /// <summary>
        /// Fonction de gestion du lancement du trac de rectangle de l'outil de rectangle.
        /// Assure d'exclure le cas in cela est déjà en cours.
        /// </summary>
        private void OnRectangleTool_MouseDown(MouseButtonEventArgs e)
        {
            // A click with no start point begins the rectangle, and a click with a start but no
            // end finishes it. Finishing resets both points, so the next click starts over.
            if (!_rectangleSelection.StartPoint.HasValue)
            {
                StartDrawingRect(e);
            }
            else if (!_rectangleSelection.EndPoint.HasValue)
            {
                ContinueDrawingRect(e);
            }
        }

        /// <summary>
        /// Fonction pour supprimer les paths (lignes libres seulement) proches du point.
        /// </summary>
        private void RemovePathNearPoint(Point point)
        {

            // Find the paths near the click
            foreach (var path in _paths.ToList())
            {
                // The loop walks a copy of _paths, so matches can be removed from _paths inside
                // it. Only segment end points are tested, each against a 10-pixel box on both
                // axes: a click at (100, 100) matches a segment ending at (108, 95) but not one
                // ending at (111, 100).
                if (path.Data is PathGeometry geometry)
                {
                    var figure = geometry.Figures.FirstOrDefault(fig =>
                        fig.Segments.OfType<LineSegment>().Any(seg =>
                            Math.Abs(seg.Point.X - point.X) < 10 && Math.Abs(seg.Point.Y - point.Y) < 10));

                    if (figure != null)
                    {
                        // The whole stroke is removed, not only the segment near the click.
                        drawingCanvas.Children.Remove(path);
                        _paths.Remove(path);
                    }
                }
            }
        }

        /// <summary>
        /// Les actions lors de l'appuie de la sourie à la position actuelle.
        /// </summary>
        private void StartDrawingLine(MouseButtonEventArgs e)
        {
            //Commence la création de ligne
            LineStartPoint = e.GetPosition(drawingCanvas);

            //Cache des boutons pendant le tracé
            eraserButton.Visibility = Visibility.Hidden;
            textButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Fonction pour terminer le tracé d'une ligne à partir du point de départ.
        /// </summary>
        /// <param name="e"></param>
        private void ContinueDrawingLine(MouseButtonEventArgs e)
        {
            try
            {
                // The end point is stored only for the check below. Both points are cleared once
                // the line is made, so the next click starts a new line.
                LineEndPoint = e.GetPosition(drawingCanvas);

                if (LineStartPoint.HasValue && LineEndPoint.HasValue)
                {

                    // The finished line gets the current color and its own click handler. That
                    // handler lets the eraser delete the line and the line tool drag its ends.
                    var finalLine = ShapeFactory.CreateLine(LineStartPoint.Value, LineEndPoint.Value, FontColor);
                    finalLine.MouseLeftButtonDown += LineShape_MouseDown;
                    Lines.Add(finalLine);

                    // The preview segment is taken off the canvas before the final line is added.
                    if (_tempLine != null)
                    {
                        drawingCanvas.Children.Remove(_tempLine);
                    }
                    drawingCanvas.Children.Add(finalLine);
                    Log.Information("Final line created from {StartPoint} to {EndPoint}", LineStartPoint, LineEndPoint);

                    LineStartPoint = null;
                    LineEndPoint = null;

                    eraserButton.Visibility = Visibility.Visible;
                    textButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while continuing to draw a line");
                ShowError("Une erreur inconnue est survenue pendant le tracé de ligne. Veuillez recommencer.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Termine le tracé du rectangle commencé.
        /// </summary>
        private void ContinueDrawingRect(MouseButtonEventArgs e)
        {
            try
            {
                // EndPoint is set first so the guard below passes. Corners may come in any order,
                // since width and height use Abs and the position uses Min: start (200, 50) and
                // end (100, 150) give a 100 by 100 rectangle at left 100, top 50.
                _rectangleSelection.EndPoint = e.GetPosition(drawingCanvas);
                if (!_rectangleSelection.StartPoint.HasValue || !_rectangleSelection.EndPoint.HasValue)
                    return;

                Point start = _rectangleSelection.StartPoint.Value;
                Point end = _rectangleSelection.EndPoint.Value;

                Rectangle rectangle = new Rectangle
                {
                    Stroke = FontColorBrush(),
                    StrokeThickness = 2,
                    Width = Math.Abs(end.X - start.X),
                    Height = Math.Abs(end.Y - start.Y)
                };
                rectangle.MouseLeftButtonDown += RectangleShape_MouseDown;
                Canvas.SetTop(rectangle, Math.Min(start.Y, end.Y));
                Canvas.SetLeft(rectangle, Math.Min(start.X, end.X));

                // The same preview object serves every rectangle, so it is taken off the canvas
                // rather than thrown away.
                if (drawingCanvas.Children.Contains(_rectangleSelection.PreviewRectangle))
                    drawingCanvas.Children.Remove(_rectangleSelection.PreviewRectangle);

                drawingCanvas.Children.Add(rectangle);
                Rectangles.Add(rectangle);

                // Clearing both points lets the next click with the rectangle tool begin a new
                // rectangle.
                _rectangleSelection.StartPoint = null;
                _rectangleSelection.EndPoint = null;

                eraserButton.Visibility = Visibility.Visible;
                textButton.Visibility = Visibility.Visible;
                Log.Information("Rectangle created");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while finishing a rectangle");
                ShowError("Une erreur inconnue est survenue pendant le tracé du rectangle. Veuillez recommencer.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Commence le tracé d'un rectangle à la position cliquée.
        /// </summary>
        private void StartDrawingRect(MouseButtonEventArgs e)
        {
            try
            {
                _rectangleSelection.StartPoint = e.GetPosition(drawingCanvas);
                // The buttons stay hidden until ContinueDrawingRect shows them again.
                eraserButton.Visibility = Visibility.Hidden;
                textButton.Visibility = Visibility.Hidden;
                Log.Information("Rectangle started at {StartPoint}", _rectangleSelection.StartPoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while starting a rectangle");
                ShowError("Une erreur inconnue est survenue au début du tracé du rectangle. Veuillez recommencer.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Ajoute une zone de saisie de texte à l'endroit cliqué.
        /// </summary>
        private void AddTextBox(MouseButtonEventArgs e)
        {
            // The editor uses the drawing color over the translucent contrasting background from
            // BackgroundColorBrush.
            TextBox inputBox = new TextBox
            {
                Foreground = FontColorBrush(),
                Background = BackgroundColorBrush(),
                FontSize = 24d
            };
            Point clickPoint = e.GetPosition(drawingCanvas);
            Canvas.SetTop(inputBox, clickPoint.Y);
            Canvas.SetLeft(inputBox, clickPoint.X);

            // Enter turns the editor into a TextBlock at the click point, and Escape discards it.
            // In both cases focus returns to the canvas, so key handling goes back there.
            inputBox.KeyDown += (s, keyArgs) =>
            {
                if (keyArgs.Key == Key.Return)
                {
                    TextColor_TextChanged(inputBox, clickPoint.X, clickPoint.Y);
                    Keyboard.Focus(drawingCanvas);
                }
                else if (keyArgs.Key == Key.Escape)
                {
                    drawingCanvas.Children.Remove((TextBox)s);
                    Keyboard.Focus(drawingCanvas);
                }
            };

            drawingCanvas.Children.Add(inputBox);
            inputBox.Focus();
        }

        /// <summary>
        /// Place successivement la ligne de début, la ligne de fin, puis les lignes de mesure de l'axe structurel.
        /// </summary>
        private void OnMiddleLine_MouseDown(MouseButtonEventArgs e)
        {
            // Clicks move through three stages. The first places the start line, the second the
            // end line with its quarter lines, and every later click adds a measure line until
            // ClearCanvas resets the flags.
            if (CurrentTool != ToolEnum.None)
                return;

            if (!_firstPointPlaced)
            {
                PlaceStartLine(e);
                return;
            }
            if (!_endLinePlaced)
            {
                PlaceEndLine(e);
                return;
            }
            AddMeasureLine(e);
        }

        /// <summary>
        /// Ajoute une ligne de mesure verticale avec son texte de position relative.
        /// </summary>
        private void AddMeasureLine(MouseButtonEventArgs e)
        {
            // Clicks too close to an existing line are ignored: within 10 pixels (inclusive) of
            // the start, end or middle quarter line, or less than 10 from another measure line.
            // With the start at X 100, a click at 110 is dropped and one at 111 is kept.
            Point position = e.GetPosition(drawingCanvas);

            if (Math.Abs(position.X - _startLine.X1) <= 10 || Math.Abs(position.X - _endLine.X1) <= 10)
                return;
            if (_quarterLines[1] != null && Math.Abs(position.X - _quarterLines[1].X1) <= 10)
                return;
            if (_measureLines.Any(line => Math.Abs(line.X1 - position.X) < 10))
                return;

            // The line runs from the top to the canvas height at the time of the click.
            Line measureLine = new Line
            {
                X1 = position.X,
                X2 = position.X,
                Y1 = 0,
                Y2 = drawingCanvas.ActualHeight,
                Stroke = new SolidColorBrush(FontColor),
                StrokeThickness = 4
            };
            // The label text comes from ShapeFactory.ComputeText, given this line's X and the
            // start and end X.
            TextBlockWithYPos label = new TextBlockWithYPos
            {
                FontSize = 20,
                Text = ShapeFactory.ComputeText(measureLine.X1, _startLine.X1, _endLine.X1),
                Foreground = new SolidColorBrush(FontColor)
            };
            Canvas.SetTop(label, position.Y);

            // When CheckTextPosition returns true, the label sits left of the line, shifted by its
            // measured text width. Otherwise it sits 5 pixels to the right.
            if (ShapeFactory.CheckTextPosition(position.X, _quarterLines, _startLine, _endLine))
            {
                int width = GeometryMath.GetTextWidth(label.Text);
                Canvas.SetLeft(label, measureLine.X1 - width);
            }
            else
            {
                Canvas.SetLeft(label, measureLine.X1 + 5);
            }

            // Line and label are appended together, so their indices in _measureLines and
            // _additionalTextBoxes match.
            AttachLabelHover(label);
            measureLine.MouseLeftButtonDown += MeasureLine_MouseDown;
            _measureLines.Add(measureLine);
            drawingCanvas.Children.Add(measureLine);
            _additionalTextBoxes.Add(label);
            drawingCanvas.Children.Add(label);
        }

        /// <summary>
        /// Efface ou sélectionne une ligne de mesure selon l'outil utilisé.
        /// </summary>
        private void MeasureLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Line line = (Line)sender;
            int index = _measureLines.IndexOf(line);
            // The label is found through the line's index. The range check gives null when that
            // index has no label.
            TextBlockWithYPos label = index >= 0 && index < _additionalTextBoxes.Count ? _additionalTextBoxes[index] : null;

            // With the eraser, line and label leave their lists together, so the remaining indices
            // stay paired.
            if (CurrentTool == ToolEnum.Eraser)
            {
                _measureLines.Remove(line);
                drawingCanvas.Children.Remove(line);
                if (label != null)
                {
                    _additionalTextBoxes.Remove(label);
                    drawingCanvas.Children.Remove(label);
                }
            }
            else
            {
                // Selecting a measure line stops any axis drag. A click on any measure line while
                // one is selected clears the selection, because the toggle only checks whether
                // something is selected.
                _movingStartLine = false;
                _movingEndLine = false;
                if (_selectedMeasureLine == null)
                {
                    _selectedMeasureLine = line;
                    _selectedMeasureLabel = label;
                }
                else
                {
                    _selectedMeasureLine = null;
                    _selectedMeasureLabel = null;
                }
            }

            // Marking the click handled keeps it from bubbling to the canvas handler as a canvas
            // click.
            e.Handled = true;
        }

        /// <summary>
        /// Fonction qui rafraichit le canvas lorsqu'une entité est déplacée.
        /// </summary>
        /// <param name="element">L'élément à rafraichir.</param>
        private void RefreshCanvas(UIElement element)
        {
            // Removing and re-adding the element puts it last in Children, so it draws above
            // siblings that share its ZIndex.
            drawingCanvas.Children.Remove(element);
            drawingCanvas.Children.Add(element);
        }

        /// <summary>
        /// Affiche la liste de choix de l'axe structurel au survol du texte d'une ligne de mesure.
        /// </summary>
        private void AttachLabelHover(TextBlockWithYPos label)
        {
            // Each hover builds a fresh combo box just below the hovered label and records that
            // label as the one to rename.
            label.MouseEnter += (sender, args) =>
            {
                _mathYTextBox = CreateLabelComboBox(label.Text);
                TextBlockWithYPos hoveredLabel = sender as TextBlockWithYPos;
                Canvas.SetLeft(_mathYTextBox, Canvas.GetLeft(hoveredLabel));
                Canvas.SetTop(_mathYTextBox, Canvas.GetTop(hoveredLabel) + hoveredLabel.ActualHeight);
                _mathYTextBox.Visibility = Visibility.Visible;
                _currentTextBlock = hoveredLabel;
            };
            // Leaving the label hides the combo box unless the pointer is already on it, so the
            // user can move down onto the box.
            label.MouseLeave += (sender, args) =>
            {
                if (!_mathYTextBox.IsMouseOver)
                {
                    _mathYTextBox.Visibility = Visibility.Collapsed;
                }
            };
        }

        /// <summary>
        /// Remplace la liste de choix existante par une nouvelle, préremplie selon le texte donné.
        /// </summary>
        private ComboBox CreateLabelComboBox(string labelText)
        {
            // Earlier combo boxes are detached and removed first, so only the new one remains on
            // the canvas.
            foreach (EditableComboBox existing in drawingCanvas.Children.OfType<EditableComboBox>().ToList())
            {
                existing.SelectionChanged -= LabelComboBox_SelectionChanged;
                existing.PreviewKeyDown -= LabelComboBox_PreviewKeyDown;
                drawingCanvas.Children.Remove(existing);
            }

            // The box offers five fixed names and is made editable by SelectLabelItem. It starts
            // collapsed, and the hover handler shows it.
            EditableComboBox comboBox = new EditableComboBox
            {
                Width = 150,
                Visibility = Visibility.Collapsed,
                ItemsSource = new List<string> { "Option 1", "Option 2", "Option 3", "Option 4", "Option 5" }
            };
            SelectLabelItem(comboBox, labelText);

            if (drawingCanvas.Children.OfType<EditableComboBox>().Any())
            {
                return comboBox;
            }

            drawingCanvas.Children.Add(comboBox);
            comboBox.SelectionChanged += LabelComboBox_SelectionChanged;
            comboBox.PreviewKeyDown += LabelComboBox_PreviewKeyDown;
            return comboBox;
        }

        /// <summary>
        /// Enter applies the typed text as the label name. Empty or whitespace input is ignored,
        /// and the box stays open.
        /// </summary>
        private void LabelComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && _currentTextBlock != null)
            {
                ComboBox comboBox = (ComboBox)sender;
                string typedText = comboBox.Text?.Trim();
                if (!string.IsNullOrEmpty(typedText))
                {
                    string newText = ComposeLabel(typedText, _currentTextBlock.Text);
                    _currentTextBlock.Text = newText;
                    comboBox.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Picking an item renames the hovered label and closes the box. The label reference is
        /// then dropped, so this box no longer edits that label.
        /// </summary>
        private void LabelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (_currentTextBlock != null && comboBox?.SelectedItem != null)
            {
                string newText = ComposeLabel(comboBox.SelectedItem.ToString(), _currentTextBlock.Text);
                if (!string.IsNullOrEmpty(newText))
                {
                    _currentTextBlock.Text = newText;
                }
                comboBox.Visibility = Visibility.Collapsed;
                _currentTextBlock = null;
                SelectLabelItem(comboBox as EditableComboBox, _currentTextBlock?.Text);
            }
        }

        /// <summary>
        /// Compose le texte d'une ligne de mesure à partir du nom choisi et de la valeur existante (après ':').
        /// </summary>
        private static string ComposeLabel(string name, string currentText)
        {
            // Keeps everything from the first ':' onward and puts the new name in front, with
            // spaces turned into line breaks. For example, name "Option 1" and text "A: 0.25" give
            // "Option\n1: 0.25". Text without a ':' gives null.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(currentText))
                return null;

            int separatorIndex = currentText.IndexOf(':');
            if (separatorIndex >= 0)
            {
                string value = currentText.Substring(separatorIndex).Trim();
                return name.Replace(' ', '\n') + value;
            }
            return null;
        }

        /// <summary>
        /// Sélectionne dans la liste le nom contenu dans le texte (avant ':').
        /// </summary>
        private static void SelectLabelItem(EditableComboBox comboBox, string labelText)
        {
            // Reverses ComposeLabel. Line breaks become spaces again, and the part before ':' is
            // matched against the items ignoring case, so "Option\n1: 0.25" selects "Option 1". An
            // unmatched name is shown as typed text, and empty text or text without ':' shows
            // "Aucun".
            comboBox.IsEditable = true;
            if (string.IsNullOrEmpty(labelText))
            {
                comboBox.Text = "Aucun";
                return;
            }

            labelText = labelText.Replace('\n', ' ');
            int separatorIndex = labelText.IndexOf(':');
            if (separatorIndex >= 0)
            {
                string name = labelText.Substring(0, separatorIndex).Trim();
                foreach (object item in comboBox.Items)
                {
                    if (item.ToString().Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedItem = item;
                        break;
                    }
                }
                if (comboBox.SelectedIndex == -1)
                {
                    comboBox.Text = name;
                }
            }
            else
            {
                comboBox.Text = "Aucun";
            }
        }

        /// <summary>
        /// Place la ligne de fin de l'axe structurel et les lignes des quarts.
        /// </summary>
        private void PlaceEndLine(MouseButtonEventArgs e)
        {
            // The old end line loses its handler before it is replaced, because each placement
            // creates a new Line.
            _middleLineEnd = e.GetPosition(drawingCanvas);
            _endLine.MouseLeftButtonDown -= EndLine_MouseDown;
            _endLine = new Line
            {
                X1 = _middleLineEnd.X,
                X2 = _middleLineEnd.X,
                Y1 = 0,
                Y2 = drawingCanvas.ActualHeight,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                Stroke = new SolidColorBrush(FontColor),
                StrokeThickness = 4
            };
            _endLine.MouseLeftButtonDown += EndLine_MouseDown;
            drawingCanvas.Children.Add(_endLine);

            // The quarter positions split the span from start to end. Start X 100 and end X 500
            // give 200, 300 and 400; with the end left of the start, from 500 to 100, they are
            // 400, 300 and 200.
            for (int i = 0; i < 3; i++)
            {
                _quarterLines[i] = new Line();
                if (i == 0)
                {
                    _quarterLines[i].X1 = _middleLineStart.X + (_middleLineEnd.X - _middleLineStart.X) / 4;
                }
                else if (i == 1)
                {
                    _quarterLines[i].X1 = (_middleLineStart.X + _middleLineEnd.X) / 2;
                }
                else if (i == 2)
                {
                    _quarterLines[i].X1 = _middleLineStart.X + (_middleLineEnd.X - _middleLineStart.X) * 3 / 4;
                }
                _quarterLines[i].X2 = _quarterLines[i].X1;
                _quarterLines[i].Y1 = 0;
                _quarterLines[i].Y2 = drawingCanvas.ActualHeight;
                _quarterLines[i].StrokeDashArray = new DoubleCollection { 2, 2 };
                _quarterLines[i].Stroke = new SolidColorBrush(FontColor);
                _quarterLines[i].StrokeThickness = 4;
                drawingCanvas.Children.Add(_quarterLines[i]);
            }

            // Setting _endLinePlaced moves OnMiddleLine_MouseDown to its third stage and lets
            // StartLine_MouseDown begin a start-line drag.
            _endLinePlaced = true;
            _startLine.MouseLeftButtonDown += StartLine_MouseDown;
            _endLine.MouseLeftButtonDown += EndLine_MouseDown;

            _startLabel.Foreground = new SolidColorBrush(FontColor);
            _endLabel.Foreground = new SolidColorBrush(FontColor);
            _middleLabel.Foreground = new SolidColorBrush(FontColor);

            // Both labels sit at half the canvas height: the start label 20 pixels left of its
            // line, the end label 5 pixels right of its line.
            Canvas.SetTop(_startLabel, drawingCanvas.ActualHeight / 2);
            Canvas.SetLeft(_startLabel, _startLine.X1 - 20);
            drawingCanvas.Children.Add(_startLabel);

            Canvas.SetTop(_endLabel, drawingCanvas.ActualHeight / 2);
            Canvas.SetLeft(_endLabel, _endLine.X1 + 5);
            drawingCanvas.Children.Add(_endLabel);
        }

        private void StartLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking an axis line toggles dragging for that line only. It also drops any
            // measure-line selection so two things never follow the pointer at once. The start
            // line drags only once the end line is placed, because its quarter lines move with it.
            _movingStartLine = !_movingStartLine && _endLinePlaced;
            _selectedMeasureLine = null;
            _movingEndLine = false;
            e.Handled = true;
        }

        /// <summary>
        /// Toggles dragging of the end line. It also stops a start-line drag and drops the
        /// measure-line selection, so only one thing follows the pointer.
        /// </summary>
        private void EndLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _movingStartLine = false;
            _movingEndLine = !_movingEndLine;
            _selectedMeasureLine = null;
            e.Handled = true;
        }

        /// <summary>
        /// Place la ligne de début de l'axe structurel.
        /// </summary>
        private void PlaceStartLine(MouseButtonEventArgs e)
        {
            // The previous start line object loses its handler before being replaced by a new
            // Line.
            _middleLineStart = e.GetPosition(drawingCanvas);
            _startLine.MouseLeftButtonDown -= StartLine_MouseDown;
            _startLine = new Line
            {
                X1 = _middleLineStart.X,
                X2 = _middleLineStart.X,
                Y1 = 0,
                Y2 = drawingCanvas.ActualHeight,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                Stroke = new SolidColorBrush(FontColor),
                StrokeThickness = 4
            };
            _startLine.MouseLeftButtonDown += StartLine_MouseDown;
            drawingCanvas.Children.Add(_startLine);
            // In axis mode this flag moves clicks to the second stage. In slope mode the same flag
            // marks a placed first point.
            _firstPointPlaced = true;
        }

        /// <summary>
        /// Place le premier ou le second point de la mesure de pente.
        /// </summary>
        private void OnMeasureSlope_MouseDown(MouseButtonEventArgs e)
        {
            // Two clicks make one measure. The first places the start dot; the second draws the
            // line and label and resets the flag, so the next click starts over.
            if (CurrentTool != ToolEnum.None)
                return;

            if (!_firstPointPlaced)
            {
                StartMeasure(e);
                return;
            }
            FinishMeasure(e);
        }

        /// <summary>
        /// Termine la mesure de pente : trace la ligne, son point final et le texte de la pente.
        /// </summary>
        private void FinishMeasure(MouseButtonEventArgs e)
        {
            // Dots are 10 pixels wide and offset by 5, which centers them on the clicked points.
            _middleLineEnd = e.GetPosition(drawingCanvas);
            Ellipse endDot = ShapeFactory.CreateDot(_middleLineEnd, 10, FontColor);
            Canvas.SetTop(endDot, _middleLineEnd.Y - 5);
            Canvas.SetLeft(endDot, _middleLineEnd.X - 5);
            drawingCanvas.Children.Add(endDot);

            // The final line is a new object whose clicks go to SlopeLine_MouseDown for erasing.
            Line measureLine = ShapeFactory.CreateLine(_middleLineStart, _middleLineEnd, FontColor);
            measureLine.MouseDown += SlopeLine_MouseDown;
            // The preview from the first point to the pointer is removed now that the real line
            // replaces it.
            if (tempRefFinal != null && drawingCanvas.Children.Contains(tempRefFinal))
            {
                drawingCanvas.Children.Remove(tempRefFinal);
            }
            drawingCanvas.Children.Add(measureLine);
            _firstPointPlaced = false;

            // The slope comes from GeometryMath.ComputeSlope of the two points and is formatted
            // with the current culture.
            SlopeText = string.Format("{0}", GeometryMath.ComputeSlope(_middleLineStart, _middleLineEnd));
            TextBlock slopeLabel = ShapeFactory.CreateStyledTextBlock(SlopeText, FontColor);
            // The label goes at the line's midpoint, shifted 48 pixels left unless exactly one of
            // X1 > X2 and Y1 > Y2 holds. A line from (0, 0) to (100, 100) meets neither condition,
            // so its label sits at left 2, top 50. A line from (0, 100) to (100, 0) meets only the
            // second, so its label stays at left 50.
            int offset = measureLine.X1 > measureLine.X2 ^ measureLine.Y1 > measureLine.Y2 ? 0 : 48;
            Canvas.SetTop(slopeLabel, (measureLine.Y1 + measureLine.Y2) / 2);
            Canvas.SetLeft(slopeLabel, (measureLine.X1 + measureLine.X2) / 2 - offset);
            // The label's handler erases the whole measure when the eraser is active. Otherwise it
            // makes the label follow the pointer.
            slopeLabel.MouseDown += TextBlockWithYPos_MouseDown;
            drawingCanvas.Children.Add(slopeLabel);

            // A measure enters _canvasLines only when its start dot exists. StartMeasure sets that
            // dot before any finish.
            if (_point != null)
            {
                _canvasLines.Add(new Tuple<Line, TextBlock, Ellipse, Ellipse>(measureLine, slopeLabel, _point, endDot));
            }
        }

        /// <summary>
        /// Place le premier point de la mesure de pente.
        /// </summary>
        private void StartMeasure(MouseButtonEventArgs e)
        {
            // The dot stays in _point until FinishMeasure bundles it with the line and the label.
            _middleLineStart = e.GetPosition(drawingCanvas);
            _point = ShapeFactory.CreateDot(_middleLineStart, 10, FontColor);
            Canvas.SetTop(_point, _middleLineStart.Y - 5);
            Canvas.SetLeft(_point, _middleLineStart.X - 5);
            drawingCanvas.Children.Add(_point);
            _firstPointPlaced = true;
        }

        /// <summary>
        /// Les actions à accomplir lorsqu'un rectangle est cliqué.
        /// </summary>
        private void RectangleShape_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The eraser deletes the rectangle, and the rectangle tool toggles its selection for
            // resizing. Other tools only mark the click handled.
            Rectangle selectedRectangle = (Rectangle)sender;
            Point clickedPoint = e.GetPosition(drawingCanvas);

            if (CurrentTool == ToolEnum.Eraser)
            {
                E_DeleteRectangle(selectedRectangle);
            }
            else if (CurrentTool == ToolEnum.Rectangle)
            {
                E_SelectRectangle(clickedPoint, selectedRectangle);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Sélectionne ou désélectionne le rectangle cliqué ainsi que le côté à redimensionner.
        /// </summary>
        private void E_SelectRectangle(Point clickedPoint, Rectangle selectedRectangle)
        {
            try
            {
                // The first click selects the rectangle and records the edge that
                // ShapeFactory.GetRectangleEdge finds near the click, with 10 as its tolerance
                // argument. A click on any rectangle while one is selected clears the selection.
                if (_rectangleSelection.SelectedRectangle == null)
                {
                    _rectangleSelection.SelectedRectangle = selectedRectangle;
                    _rectangleSelection.SelectedEdge = ShapeFactory.GetRectangleEdge(clickedPoint, selectedRectangle, 10);
                    Log.Information("Rectangle selected at {ClickedPoint}", clickedPoint);
                }
                else
                {
                    _rectangleSelection.SelectedRectangle = null;
                    _rectangleSelection.SelectedEdge = RectangleEnum.None;
                    Log.Information("Rectangle deselected");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error selecting rectangle");
                ShowError("Une erreur est survenue lors de la sélection du rectangle. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Retire le rectangle sélectionné.
        /// </summary>
        private void E_DeleteRectangle(Rectangle selectedRectangle)
        {
            try
            {
                if (selectedRectangle == null)
                    return;

                selectedRectangle.MouseLeftButtonDown -= RectangleShape_MouseDown;
                drawingCanvas.Children.Remove(selectedRectangle);
                Rectangles.Remove(selectedRectangle);
                Log.Information("Rectangle deleted");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting rectangle");
                ShowError("Une erreur est survenue lors de la suppression du rectangle. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Les actions à accomplire lorsqu'une ligne est cliquée.
        /// </summary>
        private void LineShape_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The eraser deletes the line. The line tool selects it or, if a line is already
            // selected, clears the selection.
            Line selectedLine = (Line)sender;
            Point clickedPoint = e.GetPosition(drawingCanvas);

            if (CurrentTool == ToolEnum.Eraser)
            {
                E_DeleteLineRelatedStuff(selectedLine);
            }
            else if (CurrentTool == ToolEnum.Line)
            {
                if (SelectedLine == null)
                {
                    E_SelectLineRelatedStuff(clickedPoint, selectedLine);
                }
                else
                {
                    CurrentLineEnd = LineEnum.None;
                    SelectedLine = null;
                }
            }

            // The dragged end is then set from the click, whatever the tool: within 10 pixels of
            // (X1, Y1) gives End1, of (X2, Y2) gives End2, otherwise None. With None,
            // MoveSelectedLineEnd leaves both ends where they are.
            if (Math.Abs(clickedPoint.X - selectedLine.X1) < 10 && Math.Abs(clickedPoint.Y - selectedLine.Y1) < 10)
            {
                CurrentLineEnd = LineEnum.End1;
            }
            else if (Math.Abs(clickedPoint.X - selectedLine.X2) < 10 && Math.Abs(clickedPoint.Y - selectedLine.Y2) < 10)
            {
                CurrentLineEnd = LineEnum.End2;
            }
            else
                CurrentLineEnd = LineEnum.None;

            e.Handled = true;
        }

        /// <summary>
        /// Sélectionne la ligne voulue via un clique de souris et détermine l'extrémité à glisser.
        /// </summary>
        private void E_SelectLineRelatedStuff(Point clickedPoint, Line selectedLine)
        {
            try
            {
                if (selectedLine == null)
                    return;

                SelectedLine = selectedLine;
                if (GeometryMath.IsNear(clickedPoint, selectedLine.X1, selectedLine.Y1, 10))
                    CurrentLineEnd = LineEnum.End1;
                else if (GeometryMath.IsNear(clickedPoint, selectedLine.X2, selectedLine.Y2, 10))
                    CurrentLineEnd = LineEnum.End2;
                else
                    CurrentLineEnd = LineEnum.None;
                Log.Information("Line selected at {ClickedPoint}", clickedPoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error selecting line");
                ShowError("Une erreur est survenue lors de la sélection de ligne. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Retire la ligne sélectionnée.
        /// </summary>
        private void E_DeleteLineRelatedStuff(Line selectedLine)
        {
            if (selectedLine != null)
            {
                selectedLine.MouseLeftButtonDown -= LineShape_MouseDown;
                drawingCanvas.Children.Remove(selectedLine);
                Lines.Remove(selectedLine);
            }
        }

        /// <summary>
        /// Remplace la zone de saisie par un texte affiché avec la couleur courante.
        /// </summary>
        private void TextColor_TextChanged(TextBox tb_UpdatedText, double left, double top)
        {
            try
            {
                // Builds a new TextBlock from the editor's text in the current color and places it
                // where the editor was.
                TextBlock textBlock = ShapeFactory.CreateStyledTextBlock(tb_UpdatedText.Text, FontColor);
                Canvas.SetTop(textBlock, top);
                Canvas.SetLeft(textBlock, left);
                // The click handler is attached through WeakEventManager, and
                // RemoveTextBlockHandlers detaches it the same way.
                WeakEventManager<TextBlock, MouseButtonEventArgs>.AddHandler(textBlock, "MouseDown", TextBlock_MouseDown);

                if (drawingCanvas.Children.Contains(tb_UpdatedText)) drawingCanvas.Children.Remove(tb_UpdatedText);

                drawingCanvas.Children.Add(textBlock);

                Log.Information("Text color changed at position {Left}, {Top}", left, top);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error changing text color");
                ShowError("Une erreur est survenue lors du changement de couleur. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Lorsque le texte est cliqué : l'efface, l'édite ou le fait suivre la souris selon l'outil.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock textBlock = (TextBlock)sender;
            // The eraser removes the text, and the text tool opens it in an editor. With other
            // tools, a click toggles it as the text that MoveCurrentText keeps on the pointer.
            if (CurrentTool == ToolEnum.Eraser)
            {
                if (drawingCanvas.Children.Contains(textBlock))
                {
                    drawingCanvas.Children.Remove(textBlock);
                }
            }
            else if (CurrentTool == ToolEnum.Text) //Si l'outil texte est choisi, l'utilise
            {
                double left = Canvas.GetLeft(textBlock);
                double top = Canvas.GetTop(textBlock);
                TinkerTextBlock(textBlock, left, top);
            }
            else
            {
                //Indique quel textblock est cliqué
                if (_currentTextBox != textBlock)
                {
                    _currentTextBox = textBlock;
                }
                else
                {
                    _currentTextBox = null;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Fonction qui permet la modification du texte.
        /// Valide le texte avec Entrée, l'annule avec Échap.
        /// </summary>
        private void TinkerTextBlock(TextBlock textBlock, double left, double top)
        {
            // The editor starts with the existing text. Enter creates a new TextBlock from it,
            // while the original block comes back only on Escape.
            TextBox inputBox = new TextBox
            {
                Text = textBlock.Text,
                Foreground = FontColorBrush(),
                Background = BackgroundColorBrush(),
                FontSize = 24d
            };
            Canvas.SetTop(inputBox, top);
            Canvas.SetLeft(inputBox, left);
            inputBox.Select(0, 0);
            inputBox.Focus();

            inputBox.KeyDown += (s, keyArgs) =>
            {
                if (keyArgs.Key == Key.Return)
                {
                    TextColor_TextChanged(inputBox, left, top);
                    Keyboard.Focus(drawingCanvas);
                }
                else if (keyArgs.Key == Key.Escape)
                {
                    drawingCanvas.Children.Remove(inputBox);
                    drawingCanvas.Children.Add(textBlock);
                    Keyboard.Focus(drawingCanvas);
                }
            };

            // The old text block is swapped out for an editor at the same spot. Escape drops the
            // editor and puts the original text back.
            if (drawingCanvas.Children.Contains(textBlock))
            {
                drawingCanvas.Children.Remove(textBlock);
            }
            drawingCanvas.Children.Add(inputBox);
            // Focus moves to the editor after it is added, so typing goes straight into it.
            Keyboard.Focus(inputBox);
        }

        /// <summary>
        /// Fond semi-transparent qui contraste avec la couleur du texte.
        /// </summary>
        private SolidColorBrush BackgroundColorBrush()
        {
            // Weighted brightness of the font color, from 0 to 1. Light colors get a translucent
            // black backing and dark ones a translucent white: pure yellow (255, 255, 0) gives
            // about 0.886 and a black backing, pure blue (0, 0, 255) gives 0.114 and a white
            // backing.
            double luminance = (0.299 * FontColor.R + 0.587 * FontColor.G + 0.114 * FontColor.B) / 255;
            return luminance > 0.5 ? new SolidColorBrush(Color.FromArgb(175, 0, 0, 0)) : new SolidColorBrush(Color.FromArgb(175, 255, 255, 255));
        }

        /// <summary>
        /// Pinceau de la couleur de dessin courante.
        /// </summary>
        private SolidColorBrush FontColorBrush() => new SolidColorBrush(FontColor);

        /// <summary>
        /// Opérations lorsqu'on appuie sur un texte de mesure à l'écran avec la souris, dépendamment de l'outil en utilisation.
        /// </summary>
        private void TextBlockWithYPos_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentTool == ToolEnum.Eraser)
            {
                E_DeleteTextBlockWithYPos(sender);
            }
            else
            {
                E_ActivateTextBlockWithYPos(sender);
            }

            e.Handled = true;
        }

        // Fait suivre ou relâche le texte cliqué
        private void E_ActivateTextBlockWithYPos(object sender)
        {
            // Clicking the same label again releases it. Clicking another label switches to that
            // one.
            if (_currentTextBox != (TextBlock)sender)
            {
                _currentTextBox = (TextBlock)sender;
            }
            else
            {
                _currentTextBox = null;
            }
        }

        /// <summary>
        /// Supprime la mesure de pente associée au texte cliqué.
        /// </summary>
        private void E_DeleteTextBlockWithYPos(object sender)
        {
            try
            {
                // A label with no matching entry gives null, which RemoveLinesAndPoints ignores.
                var item = _canvasLines.FirstOrDefault(x => x.Item2 == (TextBlock)sender);
                RemoveLinesAndPoints(item);
                Log.Information("TextBlockWithYPos deleted");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting TextBlockWithYPos");
                ShowError("Une erreur est survenue lors de la suppression de ligne. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Retire la ligne de mesure, ses points et le texte de la pente.
        /// </summary>
        private void RemoveLinesAndPoints(Tuple<Line, TextBlock, Ellipse, Ellipse> item)
        {
            if (item != null)
            {
                // The entry and all four of its elements leave together, so no dot or label is
                // left on the canvas.
                _canvasLines.Remove(item);
                drawingCanvas.Children.Remove(item.Item2);
                drawingCanvas.Children.Remove(item.Item3);
                drawingCanvas.Children.Remove(item.Item4);
                drawingCanvas.Children.Remove(item.Item1);
            }
        }

        /// <summary>
        /// Efface la mesure de pente dont le point de départ est sous la souris.
        /// </summary>
        private void SlopeLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (CurrentTool == ToolEnum.Eraser)
            {
                // Takes the first measure that GeometryMath.IsNear finds near the click, with
                // tolerance argument 10. Matching is against the line's first point only.
                var item = _canvasLines.FirstOrDefault(x =>
                    GeometryMath.IsNear(e.GetPosition(drawingCanvas), x.Item1.X1, x.Item1.Y1, 10));
                RemoveLinesAndPoints(item);
            }
        }

        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // A right click while a slope point or a line start is pending cancels it and marks
            // the event handled, which keeps the context menu closed for that click. Otherwise the
            // menu opens.
            FunctionsEnum functionName = GetCurrentFunction();

            if (functionName == FunctionsEnum.MeasureSlope && _firstPointPlaced)
            {
                e.Handled = true;
                if (drawingCanvas.Children.Contains(tempRefFinal))
                    drawingCanvas.Children.Remove(tempRefFinal);

                if (drawingCanvas.Children.Contains(_point))
                    drawingCanvas.Children.Remove(_point);

                _firstPointPlaced = false;

            }
            if (LineStartPoint.HasValue && !LineEndPoint.HasValue)
            {
                e.Handled = true;
                if (drawingCanvas.Children.Contains(_tempLine))
                    drawingCanvas.Children.Remove(_tempLine);
                LineStartPoint = null;
                // Showing the buttons again undoes the hiding done in StartDrawingLine.
                eraserButton.Visibility = Visibility.Visible;
                textButton.Visibility = Visibility.Visible;
            }
        }

        private void colorPicker_SelectedColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            // A cleared picker falls back to black. Every change is saved to the color file, and
            // RefreshUI recolors the active tool button.
            var originalColor = ((Xceed.Wpf.Toolkit.ColorPicker)sender).SelectedColor;
            FontColor = originalColor.HasValue ? originalColor.GetValueOrDefault() : Colors.Black;

            SaveColorDataFile(FontColor.R, FontColor.G, FontColor.B);

            RefreshUI();
        }

        /// <summary>
        /// Fonction qui continue de tracer lorsqu'on bouge la souris.
        /// </summary>
        private void MainCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (_startLine == null || _endLine == null)
                    return;

                // Each move first serves the measuring function, then the tool or the text that
                // follows the pointer.
                var currentMousePoint = e.GetPosition(drawingCanvas);
                FunctionsEnum fonction = GetCurrentFunction();

                switch (fonction)
                {
                    case FunctionsEnum.MeasureSlope:
                        FollowMousePosition(currentMousePoint);
                        break;
                    case FunctionsEnum.MiddleLine:
                        MiddleLineMovement(e, currentMousePoint);
                        break;
                    default:
                        break;
                }

                FollowToolMovement(currentMousePoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving mouse");
                ShowError("Une erreur est survenue lors du déplacement de la souris. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }

        }

        /// <summary>
        /// Fonction qui s'assure que la ligne de la mesure de pente suit le pointeur tant que le second point n'a pas été placé.
        /// </summary>
        private void FollowMousePosition(Point currentMousePoint)
        {
            if (_firstPointPlaced)
            {
                // The preview runs from the first point to the pointer and is raised above the
                // other children on each move.
                ShapeFactory.UpdateLine(tempRefFinal, _middleLineStart, currentMousePoint, FontColor);

                RefreshCanvas(tempRefFinal);
            }
        }

        /// <summary>
        /// Déplace les lignes de l'axe structurel selon le mouvement de la souris.
        /// </summary>
        private void MiddleLineMovement(MouseEventArgs e, Point currentMousePoint)
        {
            // The order matters: the axis lines move first, so relabelling and the measure-line
            // update read the new start and end X.
            currentMousePoint = MoveStartLine(e, currentMousePoint);
            currentMousePoint = MoveEndLine(e, currentMousePoint);
            currentMousePoint = RebuildMeasureLabels(currentMousePoint);
            MoveSelectedMeasureLine(currentMousePoint);
        }

        /// <summary>
        /// Fait suivre la souris au texte choisi, sinon poursuit l'action de l'outil courant.
        /// </summary>
        private void FollowToolMovement(Point currentMousePoint)
        {
            try
            {
                // A text that follows the pointer takes priority. While one is set, the tool's
                // move action is skipped.
                if (_currentTextBox != null)
                {
                    MoveCurrentText(currentMousePoint);
                    return;
                }

                switch (CurrentTool)
                {
                    case ToolEnum.Pen:
                        ContinuePenStroke(currentMousePoint);
                        break;
                    case ToolEnum.Rectangle:
                        UpdateRectangle(currentMousePoint);
                        break;
                    case ToolEnum.Line:
                        UpdateLine(currentMousePoint);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error following tool movement");
                ShowError("Une erreur est survenue lors du déplacement de la souris. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Ajoute un segment au trait libre en cours.
        /// </summary>
        private void ContinuePenStroke(Point currentMousePoint)
        {
            if (CurrentTool == ToolEnum.Pen && _isFreeDrawing)
            {
                // The first move creates the figure from the press point. Later moves reuse it and
                // add a straight segment to the pointer, so each stroke is one figure. The
                // thickness then goes from the initial 2 to 5.
                PathGeometry geometry = _currentPath.Data as PathGeometry;
                if (geometry != null)
                {
                    PathFigure figure = geometry.Figures.FirstOrDefault() ?? new PathFigure { StartPoint = _lastPoint };
                    if (!geometry.Figures.Contains(figure))
                    {
                        geometry.Figures.Add(figure);
                    }
                    figure.Segments.Add(new LineSegment(currentMousePoint, true));
                }
                _currentPath.StrokeThickness = 5;
                _lastPoint = currentMousePoint;
            }
        }

        /// <summary>
        /// Prévisualise le rectangle en cours ou redimensionne le rectangle sélectionné.
        /// </summary>
        private void UpdateRectangle(Point currentMousePoint)
        {
            // A rectangle being drawn is previewed; otherwise the selected rectangle is resized.
            // The preview wins when both apply.
            if (_rectangleSelection.StartPoint.HasValue && !_rectangleSelection.EndPoint.HasValue)
            {
                PreviewRectangle(currentMousePoint);
                return;
            }
            if (_rectangleSelection.SelectedRectangle != null)
            {
                ResizeSelectedRectangle(currentMousePoint);
            }
        }

        /// <summary>
        /// Prévisualise la ligne en cours ou déplace l'extrémité de la ligne sélectionnée.
        /// </summary>
        private void UpdateLine(Point currentMousePoint)
        {
            // Same order for lines: a pending line is previewed first, otherwise the selected
            // line's end is dragged.
            if (LineStartPoint.HasValue && !LineEndPoint.HasValue)
            {
                PreviewLine(currentMousePoint);
                return;
            }
            if (SelectedLine != null)
            {
                MoveSelectedLineEnd(currentMousePoint);
            }
        }

        private void MoveSelectedLineEnd(Point currentMousePoint)
        {
            // Only the chosen end takes the pointer position, and the other end keeps its
            // coordinates. With CurrentLineEnd None, both ends keep theirs.
            Point start = CurrentLineEnd == LineEnum.End1 ? currentMousePoint : new Point(SelectedLine.X1, SelectedLine.Y1);
            Point end = CurrentLineEnd == LineEnum.End2 ? currentMousePoint : new Point(SelectedLine.X2, SelectedLine.Y2);
            ShapeFactory.UpdateLine(SelectedLine, start, end, FontColor);
            RefreshCanvas(SelectedLine);
        }

        private void PreviewLine(Point currentMousePoint)
        {
            try
            {
                if (!LineStartPoint.HasValue)
                    return;

                ShapeFactory.UpdateLine(_tempLine, LineStartPoint.Value, currentMousePoint, FontColor);
                RefreshCanvas(_tempLine);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error previewing line");
                ShowError("Une erreur est survenue lors de l'aperçu de la ligne. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Redimensionne le rectangle sélectionné selon le côté saisi.
        /// </summary>
        private void ResizeSelectedRectangle(Point currentMousePoint)
        {
            try
            {
                Rectangle rectangle = _rectangleSelection.SelectedRectangle;
                if (rectangle == null)
                    return;

                // The rectangle leaves the canvas during the update and is added back at the end,
                // which also puts it on top.
                if (drawingCanvas.Children.Contains(rectangle))
                    drawingCanvas.Children.Remove(rectangle);

                double top = Canvas.GetTop(rectangle);
                double left = Canvas.GetLeft(rectangle);
                // Size comes from ActualHeight and ActualWidth, the values from the last layout.
                double height = rectangle.ActualHeight;
                double width = rectangle.ActualWidth;
                double bottom = top + height;
                double right = left + width;
                RectangleEnum edge = _rectangleSelection.SelectedEdge;

                // An edge moves only while the rectangle would keep a positive size, and corner
                // edges apply two of these four rules. With top 100 and height 50 (bottom 150),
                // dragging the top edge to Y 80 gives top 80 and height 70; a pointer at Y 160 is
                // below the bottom and changes nothing.
                if ((edge == RectangleEnum.Top || edge == RectangleEnum.TopLeft || edge == RectangleEnum.TopRight) && bottom > currentMousePoint.Y)
                {
                    height += top - currentMousePoint.Y;
                    top = currentMousePoint.Y;
                }
                if ((edge == RectangleEnum.Bottom || edge == RectangleEnum.BottomLeft || edge == RectangleEnum.BottomRight) && top < currentMousePoint.Y)
                {
                    height = currentMousePoint.Y - top;
                }
                if ((edge == RectangleEnum.Left || edge == RectangleEnum.TopLeft || edge == RectangleEnum.BottomLeft) && right > currentMousePoint.X)
                {
                    width += left - currentMousePoint.X;
                    left = currentMousePoint.X;
                }
                if ((edge == RectangleEnum.Right || edge == RectangleEnum.TopRight || edge == RectangleEnum.BottomRight) && left < currentMousePoint.X)
                {
                    width = currentMousePoint.X - left;
                }

                rectangle.Width = width;
                rectangle.Height = height;
                Canvas.SetTop(rectangle, top);
                Canvas.SetLeft(rectangle, left);
                drawingCanvas.Children.Add(rectangle);
                Log.Information("Rectangle resized to {Width} x {Height}", width, height);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error resizing rectangle");
                ShowError("Une erreur est survenue lors du redimensionnement du rectangle. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Affiche l'aperçu du rectangle entre le point de départ et la souris.
        /// </summary>
        private void PreviewRectangle(Point currentMousePoint)
        {
            try
            {
                if (!_rectangleSelection.StartPoint.HasValue)
                    return;

                // The one preview rectangle is removed, resized from the start corner to the
                // pointer, and added back on every move.
                Rectangle preview = _rectangleSelection.PreviewRectangle;
                if (drawingCanvas.Children.Contains(preview))
                    drawingCanvas.Children.Remove(preview);

                Point start = _rectangleSelection.StartPoint.Value;
                preview.Stroke = FontColorBrush();
                preview.StrokeThickness = 2;
                preview.Width = Math.Abs(currentMousePoint.X - start.X);
                preview.Height = Math.Abs(currentMousePoint.Y - start.Y);
                Canvas.SetTop(preview, Math.Min(currentMousePoint.Y, start.Y));
                Canvas.SetLeft(preview, Math.Min(currentMousePoint.X, start.X));
                drawingCanvas.Children.Add(preview);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error previewing rectangle");
                ShowError("Une erreur est survenue lors de l'aperçu du rectangle. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Centre le texte choisi sur la souris.
        /// </summary>
        private void MoveCurrentText(Point currentMousePoint)
        {
            try
            {
                if (_currentTextBox == null)
                    return;

                // Centers the text on the pointer, using its rendered size.
                Canvas.SetTop(_currentTextBox, currentMousePoint.Y - _currentTextBox.ActualHeight / 2);
                Canvas.SetLeft(_currentTextBox, currentMousePoint.X - _currentTextBox.ActualWidth / 2);

                RefreshCanvas(_currentTextBox);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving text");
                ShowError("Une erreur est survenue lors du déplacement du texte. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Déplace la ligne de mesure sélectionnée avec la souris.
        /// </summary>
        private void MoveSelectedMeasureLine(Point currentMousePoint)
        {
            try
            {
                if (_selectedMeasureLine == null)
                    return;

                // Only X changes, so the line keeps its full height.
                SetLineX(_selectedMeasureLine, currentMousePoint.X);
                RefreshCanvas(_selectedMeasureLine);
                UpdateSelectedMeasureLabel(currentMousePoint);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving measure line");
                ShowError("Une erreur est survenue lors du déplacement de la ligne de mesure. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Met à jour le texte de la ligne de mesure sélectionnée.
        /// </summary>
        private void UpdateSelectedMeasureLabel(Point currentMousePoint)
        {
            try
            {
                if (_selectedMeasureLabel == null)
                    return;

                // The text is rebuilt wholly from ComputeText with the current start and end X,
                // and the label moves to the pointer's height.
                _selectedMeasureLabel.Text = ShapeFactory.ComputeText(_selectedMeasureLine.X1, _startLine.X1, _endLine.X1);
                _selectedMeasureLabel.Foreground = FontColorBrush();
                _selectedMeasureLabel.FontSize = 20;
                Canvas.SetTop(_selectedMeasureLabel, currentMousePoint.Y);

                if (ShapeFactory.CheckTextPosition(_selectedMeasureLine.X1, _quarterLines, _startLine, _endLine))
                {
                    int width = GeometryMath.GetTextWidth(_selectedMeasureLabel.Text);
                    Canvas.SetLeft(_selectedMeasureLabel, _selectedMeasureLine.X1 - width);
                }
                else
                {
                    Canvas.SetLeft(_selectedMeasureLabel, _selectedMeasureLine.X1 + 5);
                }
                RefreshCanvas(_selectedMeasureLabel);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating measure label");
                ShowError("Une erreur est survenue lors de la mise à jour du texte de mesure. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Recrée les textes des lignes de mesure lorsque la ligne de début ou de fin est déplacée.
        /// </summary>
        private Point RebuildMeasureLabels(Point currentMousePoint)
        {
            // Runs on every move while an axis line is dragged, because each measure value depends
            // on the start and end X. All labels are recreated rather than updated.
            if (_movingStartLine || _movingEndLine)
            {
                // The old texts are kept so each rebuilt label keeps the name chosen before ':'.
                List<string> oldTexts = _additionalTextBoxes.Select(textBox => textBox.Text).ToList();
                foreach (TextBlockWithYPos textBox in _additionalTextBoxes)
                {
                    drawingCanvas.Children.Remove(textBox);
                }
                _additionalTextBoxes.Clear();

                // Lines are read in list order, so the new label at index i pairs with
                // _measureLines[i].
                foreach (double coordinate in _measureLines.Select(line => line.X1).ToList())
                {
                    TextBlockWithYPos newText = new TextBlockWithYPos
                    {
                        Text = ShapeFactory.ComputeText(coordinate, _startLine.X1, _endLine.X1),
                        Foreground = FontColorBrush(),
                        FontSize = 20
                    };
                    // Labels pair with measure lines by index, so the old text of this label is at
                    // the count already rebuilt. Only the value after ':' is recomputed.
                    string oldText = _additionalTextBoxes.Count < oldTexts.Count ? oldTexts[_additionalTextBoxes.Count] : null;
                    // Example of the merge: old text "Option 1: 0.25" and newly computed text "A:
                    // 0.40" give "Option 1: 0.40".
                    if (oldText != null && oldText.Contains(':') && newText.Text.Contains(':'))
                    {
                        newText.Text = oldText.Substring(0, oldText.IndexOf(':')) + newText.Text.Substring(newText.Text.IndexOf(':'));
                    }
                    // Every rebuilt label moves to the pointer's height.
                    Canvas.SetTop(newText, currentMousePoint.Y);

                    if (ShapeFactory.CheckTextPosition(coordinate, _quarterLines, _startLine, _endLine))
                    {
                        int width = GeometryMath.GetTextWidth(newText.Text);
                        Canvas.SetLeft(newText, coordinate - width);
                    }
                    else
                    {
                        Canvas.SetLeft(newText, coordinate + 5);
                    }

                    AttachLabelHover(newText);
                    _additionalTextBoxes.Add(newText);
                    drawingCanvas.Children.Remove(newText); //Pour enlever son précédent enregistremenet.
                    drawingCanvas.Children.Add(newText);
                }
            }
            return currentMousePoint;
        }

        /// <summary>
        /// Déplace la ligne de fin de l'axe structurel et recalcule les lignes des quarts.
        /// </summary>
        private Point MoveEndLine(MouseEventArgs e, Point currentMousePoint)
        {
            if (_movingEndLine)
            {
                // The quarter lines are recomputed from both ends with the formulas PlaceEndLine
                // uses. PlaceEndLine fills _quarterLines before EndLine_MouseDown can be
                // subscribed and set _movingEndLine.
                SetLineX(_endLine, currentMousePoint.X);
                _quarterLines[0].X1 = _startLine.X1 + (_endLine.X1 - _startLine.X1) / 4;
                _quarterLines[0].X2 = _quarterLines[0].X1;
                _quarterLines[1].X1 = (_startLine.X1 + _endLine.X1) / 2;
                _quarterLines[1].X2 = _quarterLines[1].X1;
                _quarterLines[2].X1 = _startLine.X1 + (_endLine.X1 - _startLine.X1) * 3 / 4;
                _quarterLines[2].X2 = _quarterLines[2].X1;

                RefreshCanvas(_endLine);
                RefreshCanvas(_quarterLines[0]);
                RefreshCanvas(_quarterLines[1]);
                RefreshCanvas(_quarterLines[2]);

                Canvas.SetTop(_endLabel, drawingCanvas.ActualHeight / 2);
                Canvas.SetLeft(_endLabel, _endLine.X1 + 5);
                RefreshCanvas(_endLabel);
                e.Handled = true;
            }
            return currentMousePoint;
        }

        /// <summary>
        /// Déplace la ligne de début de l'axe structurel et recalcule les lignes des quarts.
        /// </summary>
        private Point MoveStartLine(MouseEventArgs e, Point currentMousePoint)
        {
            try
            {
                if (!_movingStartLine)
                    return currentMousePoint;

                SetLineX(_startLine, currentMousePoint.X);
                // Same quarter formulas as MoveEndLine: with start X 200 and end X 600, the
                // quarters land at 300, 400 and 500.
                _quarterLines[0].X1 = _startLine.X1 + (_endLine.X1 - _startLine.X1) / 4;
                _quarterLines[0].X2 = _quarterLines[0].X1;
                _quarterLines[1].X1 = (_startLine.X1 + _endLine.X1) / 2;
                _quarterLines[1].X2 = _quarterLines[1].X1;
                _quarterLines[2].X1 = _startLine.X1 + (_endLine.X1 - _startLine.X1) * 3 / 4;
                _quarterLines[2].X2 = _quarterLines[2].X1;

                RefreshCanvas(_startLine);
                RefreshCanvas(_quarterLines[0]);
                RefreshCanvas(_quarterLines[1]);
                RefreshCanvas(_quarterLines[2]);

                Canvas.SetTop(_startLabel, drawingCanvas.ActualHeight / 2);
                Canvas.SetLeft(_startLabel, _startLine.X1 - 20);
                RefreshCanvas(_startLabel);
                e.Handled = true;
                Log.Information("Start line moved to {X}, {Y}", currentMousePoint.X, currentMousePoint.Y);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error moving start line");
                ShowError("Une erreur est survenue lors du déplacement de la ligne de début. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
            return currentMousePoint;
        }

        /// <summary>
        /// Both ends get the same X, which keeps the line vertical.
        /// </summary>
        private static void SetLineX(Line line, double x)
        {
            line.X1 = x;
            line.X2 = x;
        }

        /// <summary>
        /// Efface le canvas (menu contextuel).
        /// </summary>
        private void ButtonNew_FrontButton(object sender, RoutedEventArgs e)
        {
            ClearCanvas();
        }

        /// <summary>
        /// Retire tous les éléments dessinés et leurs abonnements. L'image éditée est conservée.
        /// </summary>
        private void ClearCanvas()
        {
            try
            {
                // Handlers are detached first, because several of these helpers walk
                // drawingCanvas.Children, which is emptied only afterwards. State and lists are
                // reset before the children go.
                RemoveTextBlockHandlers();
                RemoveLineHandlers();
                RemoveRectangleHandlers();
                RemoveComboBoxHandlers();
                ResetDrawingState();
                ClearShapeLists();
                RemoveLabelHandlers();

                drawingCanvas.Children.Clear();
                // An image under edit goes back at index 0, so later drawings render above it.
                if (EditingImage && _displayedImage != null)
                {
                    drawingCanvas.Children.Insert(0, _displayedImage);
                }
                Log.Information("Canvas cleared");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error clearing canvas");
                ShowError("Une erreur est survenue lors de l'effacement du canevas. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        private void RemoveTextBlockHandlers()
        {
            // Detaches the weak click handler from every TextBlock still on the canvas, the same
            // way TextColor_TextChanged attached it.
            foreach (TextBlock textBlock in drawingCanvas.Children.OfType<TextBlock>())
            {
                WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(textBlock, "MouseDown", TextBlock_MouseDown);
            }
        }

        private void RemoveLineHandlers()
        {
            // Covers both axis lines, every Line on the canvas, every measure line, the selected
            // measure line and the quarter lines.
            _startLine.MouseLeftButtonDown -= StartLine_MouseDown;
            _endLine.MouseLeftButtonDown -= EndLine_MouseDown;
            tempRefFinal.MouseDown -= SlopeLine_MouseDown;
            _tempLine.MouseLeftButtonDown -= LineShape_MouseDown;

            foreach (Line line in drawingCanvas.Children.OfType<Line>())
            {
                line.MouseLeftButtonDown -= LineShape_MouseDown;
            }
            foreach (Line line in _measureLines)
            {
                line.MouseLeftButtonDown -= MeasureLine_MouseDown;
            }
            if (_selectedMeasureLine != null)
            {
                _selectedMeasureLine.MouseLeftButtonDown -= MeasureLine_MouseDown;
            }
            for (int i = 0; i < _quarterLines.Length; i++)
            {
                if (_quarterLines[i] != null)
                {
                    _quarterLines[i].MouseLeftButtonDown -= MeasureLine_MouseDown;
                }
            }
        }

        private void RemoveRectangleHandlers()
        {
            // Covers rectangles in the list, the shared preview, and any other rectangle on the
            // canvas.
            foreach (Rectangle rectangle in Rectangles)
            {
                rectangle.MouseLeftButtonDown -= RectangleShape_MouseDown;
            }
            if (_rectangleSelection.PreviewRectangle != null)
            {
                _rectangleSelection.PreviewRectangle.MouseLeftButtonDown -= RectangleShape_MouseDown;
            }
            foreach (Rectangle rectangle in drawingCanvas.Children.OfType<Rectangle>())
            {
                rectangle.MouseLeftButtonDown -= RectangleShape_MouseDown;
            }
        }

        private void RemoveComboBoxHandlers()
        {
            // Detaches the rename handlers from the label combo boxes still on the canvas.
            foreach (ComboBox comboBox in drawingCanvas.Children.OfType<ComboBox>())
            {
                comboBox.SelectionChanged -= LabelComboBox_SelectionChanged;
                comboBox.PreviewKeyDown -= LabelComboBox_PreviewKeyDown;
            }
        }

        private void RemoveLabelHandlers()
        {
            WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(_startLabel, "MouseDown", TextBlock_MouseDown);
            WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(_endLabel, "MouseDown", TextBlock_MouseDown);
            WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(_selectedMeasureLabel, "MouseDown", TextBlock_MouseDown);
            WeakEventManager<TextBlock, MouseButtonEventArgs>.RemoveHandler(_currentTextBox, "MouseDown", TextBlock_MouseDown);
        }

        private void ResetDrawingState()
        {
            // Returns the axis to its first stage, ends every drag and measure-line selection, and
            // drops any pending rectangle or line points.
            _firstPointPlaced = false;
            _movingStartLine = false;
            _movingEndLine = false;
            _endLinePlaced = false;
            _selectedMeasureLine = null;
            _selectedMeasureLabel = null;
            _rectangleSelection.StartPoint = null;
            _rectangleSelection.EndPoint = null;
            LineStartPoint = null;
            LineEndPoint = null;
        }

        private void ClearShapeLists()
        {
            // Measure lines lose their handlers in ClearMeasureLines before that list is emptied;
            // the other lists are simply cleared.
            ClearMeasureLines();
            _canvasLines.Clear();
            _paths.Clear();
            Rectangles.Clear();
            Lines.Clear();
            _additionalTextBoxes.Clear();
        }

        private void ClearMeasureLines()
        {
            foreach (Line line in _measureLines)
            {
                line.MouseLeftButtonDown -= MeasureLine_MouseDown;
            }
            _measureLines.Clear();
        }

        /// <summary>
        /// Alterne entre la mesure de pentes et l'axe structurel, puis efface le canvas.
        /// </summary>
        private void ToggleMode_FrontButton(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both functions share _firstPointPlaced, _middleLineStart and _middleLineEnd, so
                // the canvas is cleared on every switch and the new function starts from a clean
                // state.
                if (GetCurrentFunction() == FunctionsEnum.MiddleLine)
                {
                    SetCurrentFunction(FunctionsEnum.MeasureSlope);
                }
                else if (GetCurrentFunction() == FunctionsEnum.MeasureSlope)
                {
                    SetCurrentFunction(FunctionsEnum.MiddleLine);
                }
                ClearCanvas();
                Log.Information("Mode toggled to {Function}", GetCurrentFunction());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error toggling mode");
                ShowError("Une erreur est survenue lors du changement de mode. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Active ou désactive l'outil d'effacement.
        /// </summary>
        private void ButtonPush_Right_MouseDown(object sender, RoutedEventArgs e)
        {
            // Clicking the eraser while it is active returns to no tool. Any tool choice also
            // turns drawing back on.
            CurrentTool = CurrentTool == ToolEnum.Eraser ? ToolEnum.None : ToolEnum.Eraser;
            SetDrawingEnabled(true);
            RefreshUI();
            Log.Information("Tool set to {Tool}", CurrentTool);
        }

        /// <summary>
        /// Met en évidence le bouton de l'outil actif.
        /// </summary>
        private void RefreshUI()
        {
            // An active eraser shows black, another active tool shows the current color, and
            // inactive buttons show DefaultForeground.
            eraserButton.Foreground = CurrentTool == ToolEnum.Eraser ? new SolidColorBrush(Colors.Black) : DefaultForeground;
            textButton.Foreground = CurrentTool == ToolEnum.Text ? FontColorBrush() : DefaultForeground;
            rectangleButton.Foreground = CurrentTool == ToolEnum.Rectangle ? FontColorBrush() : DefaultForeground;
            lineButton.Foreground = CurrentTool == ToolEnum.Line ? FontColorBrush() : DefaultForeground;
            penButton.Foreground = CurrentTool == ToolEnum.Pen ? FontColorBrush() : DefaultForeground;
        }

        /// <summary>
        /// Save the Color choice
        /// </summary>
        private void SaveColorDataFile(byte r, byte g, byte b)
        {
            // The file sits directly in the local application data folder.
            string appDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                COLOR_FILE);
            try
            {
                // Packs the three channels into one integer, written as decimal text: (255, 128,
                // 0) gives 16711680 + 32768 + 0 = 16744448.
                int colorData = r << 16 | g << 8 | b;
                string directory = System.IO.Path.GetDirectoryName(appDataPath);
                if (directory != null && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Either branch opens a writer that replaces the file's content, so the file holds
                // only the latest color.
                using (var outputFile = System.IO.File.Exists(appDataPath)
                    ? new System.IO.StreamWriter(appDataPath)
                    : System.IO.File.CreateText(appDataPath))
                {
                    outputFile.Write(colorData);
                }

                Log.Information("Color data saved to {Path}", appDataPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each failure is logged and shown to the user. The color in use stays set for
                // this session.
                Log.Error(ex, "Unauthorized access to create data file");
                ShowError("Impossible de créer le fichier de données, vous n'avez pas les permissions necéssaires.\nCette erreur sera consignée dans le registre de l'application.\n" +
                    "Vous pouvez trouver le fichier de config dans " + appDataPath);
            }
            catch (System.IO.IOException ex)
            {
                Log.Error(ex, "IO error when creating data file");
                ShowError("Impossible d'accéder le chemin du fichier de données nécessaire pour le rangement de données.\n" +
                    "Cette erreur sera consignée dans le registre de l'application.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown Error for Exception:  {ex.GetType().ToString()}");
                ShowError("Une erreur inconnue est survenue pendant la création du fichier de données.\n" +
                    "Cette erreur sera consignée dans le registre de l'application");
            }
        }

        private Tuple<byte, byte, byte> ReadColorDataFile()
        {
            string appDataPath = System.IO.Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                COLOR_FILE);

            try
            {
                // A missing file gives a fixed default tuple, and an empty file uses the fixed
                // fallback string. Any read or parse error shows a message and returns null, which
                // InitializePaint turns into black.
                if (System.IO.File.Exists(appDataPath))
                {
                    using (var inputFile = System.IO.File.OpenText(appDataPath))
                    {
                        // Only the first line is read, parsed with the invariant culture, then
                        // handed to GeometryMath.ToRgb for the byte tuple.
                        int colorData = int.Parse(inputFile.ReadLine() ?? "16777215", CultureInfo.InvariantCulture);
                        Log.Information("Color data read from {Path}", appDataPath);
                        return GeometryMath.ToRgb(colorData);
                    }
                }
                else return Tuple.Create<byte, byte, byte>(255, 0, 0);

            }
            catch (System.IO.FileNotFoundException ex)
            {
                Log.Warning(ex, "Color data file {Path} not found", appDataPath);
                ShowError("Le fichier de données n'a pas été trouvé");
                return null;
            }
            catch (FormatException ex)
            {
                Log.Error(ex, "Invalid color data format in {Path}", appDataPath);
                ShowError($"Le fichier de données est corrompu?" +
                    $"Cette erreur sera consignée dans le registre de l'application." +
                    $"Vous pouvez supprimer {appDataPath} pour résoudre le problème");
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown error reading color data file {Path}", appDataPath);
                ShowError("Une erreur inconnue est survenue lors de la lecture du fichier de donneés.\nCette erreur sera consignée dans le registre de l'application.");
                return null;
            }
        }

        /// <summary>
        /// Termine la session : propose de sauvegarder l'image éditée, puis signale la fin.
        /// </summary>
        private void SaveAndClose(object sender, RoutedEventArgs e)
        {
            // Without an edited image, the session ends at once. With one, Yes saves, No discards,
            // and Cancel keeps the window open.
            if (EditingImage)
            {
                switch (MessageBox.Show("Voulez-vous sauvegarder l'image avant de quitter ?", "Sauvegarde", MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
                {
                    case MessageBoxResult.Yes:
                        // A path set by LoadImage is reused. OpenImage clears it, so images opened
                        // that way are saved where the user chooses.
                        if (string.IsNullOrEmpty(GetImagePath()))
                        {
                            SaveFileDialog dialog = new SaveFileDialog
                            {
                                Filter = "Images PNG (*.png)|*.png",
                                Title = "Enregistrer l'image",
                                FileName = "image.png"
                            };
                            // If the dialog is cancelled, the path stays empty and the check below
                            // stops without closing.
                            if (dialog.ShowDialog() == true)
                            {
                                SetImagePath(dialog.FileName);
                            }
                        }
                        if (string.IsNullOrEmpty(GetImagePath()))
                        {
                            ShowError("Aucun emplacement de sauvegarde n'a été choisi.");
                            Log.Warning("No save path selected");
                            return;
                        }
                        SaveImage();
                        // SaveImage clears EditingImage only once the file is written, so a failed
                        // save keeps the window open.
                        if (EditingImage)
                        {
                            return;
                        }
                        break;
                    case MessageBoxResult.No:
                        // Clearing the flag records that the image was dropped without saving.
                        EditingImage = false;
                        break;
                    case MessageBoxResult.Cancel:
                        return;
                }
            }
            // Reached only when the user did not cancel and any requested save succeeded.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Arrête le déplacement des lignes et le trait libre lorsque le bouton de la souris est relâché.
        /// </summary>
        private void MainCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Axis drags started by a click on a line, and the pen stroke, all end here, so they
            // last from press to release.
            _movingStartLine = false;
            _movingEndLine = false;
            _isFreeDrawing = false;
        }

        private void MainCanvas_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {

                // Escape cancels a pending slope point the same way the context menu does: the
                // preview and the start dot are removed and the flag is reset.
                if (GetCurrentFunction() == FunctionsEnum.MeasureSlope)
                {
                    if (_firstPointPlaced)
                    {
                        if (e.Key == Key.Escape)
                        {
                                e.Handled = true;
                                if (drawingCanvas.Children.Contains(tempRefFinal))
                                    drawingCanvas.Children.Remove(tempRefFinal);

                                if (drawingCanvas.Children.Contains(_point))
                                    drawingCanvas.Children.Remove(_point);

                                _firstPointPlaced = false;

                                Log.Information("Cancelled measurement with escape key");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error handling escape key");
                ShowError("Une erreur est survenue lors de l'utilisation de Escape. Veuillez recommencer si c'est important.\nCette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Active ou désactive le dessin (la fenêtre se déplace lorsqu'il est désactivé).
        /// </summary>
        private void ButtonPush_Left_MouseDown(object sender, RoutedEventArgs e)
        {
            SetDrawingEnabled(!DrawingEnabled);
        }

        private void SetDrawingEnabled(bool enabled)
        {
            // The drawing flag and the toggle button's color change together.
            DrawingEnabled = enabled;
            RefreshToggleButton();
        }

        private void RefreshToggleButton()
        {
            // Black marks drawing as enabled.
            toggleButton.Foreground = DrawingEnabled ? new SolidColorBrush(Colors.Black) : DefaultForeground;
        }

        private void ButtonAddText_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the active text tool again returns to no tool.
            CurrentTool = CurrentTool == ToolEnum.Text ? ToolEnum.None : ToolEnum.Text;
            SetDrawingEnabled(true);
            RefreshUI();
            Log.Information("Tool set to {Tool}", CurrentTool);
        }

        private void ButtonPusher_Rectangler(object sender, RoutedEventArgs e)
        {
            CurrentTool = CurrentTool == ToolEnum.Rectangle ? ToolEnum.None : ToolEnum.Rectangle;
            SetDrawingEnabled(true);
            RefreshUI();
            Log.Information("Tool set to {Tool}", CurrentTool);
        }

        private void ButtonPusher_Pen(object sender, RoutedEventArgs e)
        {
            CurrentTool = CurrentTool == ToolEnum.Pen ? ToolEnum.None : ToolEnum.Pen;
            SetDrawingEnabled(true);
            RefreshUI();
            Log.Information("Tool set to {Tool}", CurrentTool);
        }

        private void ButtonPusher_Ligne(object sender, RoutedEventArgs e)
        {
            CurrentTool = CurrentTool == ToolEnum.Line ? ToolEnum.None : ToolEnum.Line;
            SetDrawingEnabled(true);
            RefreshUI();
            Log.Information("Tool set to {Tool}", CurrentTool);
        }

        /// <summary>
        /// Lorsqu'on clique sur le bouton pour accéder à la vue 3D.
        /// </summary>
        private void AccesNVues(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing host window is reported through the InvalidProgramException catch
                // below.
                if (GetParentWindow() == null)
                {
                    throw new InvalidProgramException($"Le MainWindow n'a pas reçu le Viewer en param. Cela est un problème au lancement.");
                }

                // An edited image is discarded before the switch, without the save prompt that
                // SaveAndClose shows.
                if (EditingImage)
                {
                    CancelAccessingImage();
                }

                // WindowNavigator.PlaceWindow positions the host, then this window hides and the
                // host is shown.
                WindowNavigator.PlaceWindow(GetParentWindow());
                Hide();
                GetParentWindow().Show();
                Log.Information("Accessing 3D view");
            }
            catch (InvalidProgramException ex)
            {
                Log.Error(ex, "MainWindow.xaml.cs didn't receive the Viewer on launch");
                ShowError("MainWindow.xaml.cs didn't receive the Viewer on launch. Please report this.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown error for Exception:  {ex.GetType().ToString()}");
                ShowError("Une erreur inconnue est survenue lors du passage à la vue 3D.\n" +
                    "Cette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Stoppe l'édition de l'image et retire l'image sur le canvas.
        /// </summary>
        private void CancelAccessingImage()
        {
            if (_displayedImage != null)
            {
                drawingCanvas.Children.Remove(_displayedImage);
                _displayedImage = null;
            }
            // The image path is also cleared, so a later save asks for a location.
            EditingImage = false;
            SetImagePath(null);
            Log.Information("Image editing cancelled");
        }

        /// <summary>
        /// Charge l'image sur le canvas pour la modifier.
        /// </summary>
        /// <param name="filePath"></param>
        internal void LoadImage(string filePath)
        {
            try
            {
                // Empty or missing paths return without any message.
                if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                    return;

                double canvasWidth = drawingCanvas.ActualWidth;
                double canvasHeight = drawingCanvas.ActualHeight;

                // A canvas that has not been laid out has zero size, which would give a zero
                // scale. Such loads stop with a message.
                if (Math.Abs(canvasWidth) < 0.0001 || Math.Abs(canvasHeight) < 0.0001)
                {
                    ShowError("Taille de l'écran invalide");
                    Log.Warning("Failed to load image: canvas width or height is zero");
                    return;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, so the file is not kept open.
                // IgnoreImageCache makes WPF read the file again instead of reusing a cached copy
                // of the same URI.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.EndInit();


                // Scales the image to fit inside the canvas with its aspect kept. A 1000 by 800
                // canvas and a 2000 by 1000 image give ratios 0.5 and 0.8; 0.5 is used, so the
                // image is 1000 by 500 at left 0, top 150.
                double ratioWidth = canvasWidth / bitmap.PixelWidth;
                double ratioHeight = canvasHeight / bitmap.PixelHeight;
                double ratio = Math.Min(ratioWidth, ratioHeight);

                _displayedImage = new Image
                {
                    Source = bitmap,
                    Width = bitmap.PixelWidth * ratio,
                    Height = bitmap.PixelHeight * ratio,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

                Canvas.SetLeft(_displayedImage, (canvasWidth - _displayedImage.Width) / 2);
                Canvas.SetTop(_displayedImage, (canvasHeight - _displayedImage.Height) / 2);

                // Earlier drawings and any previous image are removed here.
                ClearCanvas();

                // ClearCanvas already puts the new image back while EditingImage is set.
                if (!drawingCanvas.Children.Contains(_displayedImage))
                {
                    drawingCanvas.Children.Add(_displayedImage);
                }
                // EditingImage becomes true only once the image is on the canvas.
                SetImagePath(filePath);
                EditingImage = true;
                Log.Information("Image loaded from {FilePath}", filePath);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Log.Error(ex, "Image file not found: {FilePath}", filePath);
                ShowError("Le fichier d'image n'a pas été trouvé.");
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, "Image not in accepted format: {FilePath}", filePath);
                ShowError("Le fichier d'image n'est pas accepté.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown error in LoadImage");
                ShowError("Une erreur inconnue est survenue lors du chargement de l'image.");
            }
        }

        /// <summary>
        /// Sauvegarde la partie du canvas couverte par l'image éditée.
        /// </summary>
        private void SaveImage()
        {
            if (!EditingImage)
                return;

            try
            {
                // The first Image child is taken as the edited image. After loading, it sits at
                // index 0.
                var imageElement = drawingCanvas.Children.OfType<Image>().FirstOrDefault();
                if (imageElement == null)
                {
                    ShowError("Aucune image édité n'a été trouvée");
                    Log.Warning("Attempted to save image with no image element");
                    return;
                }

                // Rendering at 96 DPI makes one device-independent unit one pixel, so canvas
                // coordinates index the bitmap directly. The whole canvas is rendered, drawings
                // included.
                RenderTargetBitmap bitmap = new RenderTargetBitmap(
                    (int)drawingCanvas.ActualWidth,
                    (int)drawingCanvas.ActualHeight,
                    96, 96,
                    PixelFormats.Pbgra32);

                bitmap.Render(drawingCanvas);

                // The crop rectangle is the image's on-screen bounds, rotation included, clipped
                // to the canvas.
                if (!TryGetImageBounds(imageElement, out Int32Rect rect))
                {
                    ShowError("Une erreur est survenue lors de la sauvegarde de l'image");
                    Log.Warning("Failed to retrieve image bounds");
                    return;
                }

                CroppedBitmap crop = new CroppedBitmap(bitmap, rect);

                if (crop == null)
                {
                    ShowError("Une erreur est survenue lors de la lecture de l'image, empêchant la sauvegarde");
                    Log.Warning("Failed to crop image bitmap");
                    return;
                }
                // ImageSaver.Save receives the crop and the chosen path, and its return value is
                // kept as the last saved path. EditingImage is cleared only after it returns.
                SetLastSavedPath(ImageSaver.Save(crop, GetImagePath()));
                EditingImage = false;

                Log.Information("Image saved to {FilePath}", GetImagePath());
            }
            catch (NotSupportedException ex)
            {
                Log.Error(ex, "Not supported image format for Exception:  {ex.GetType().ToString()}");
                ShowError("Le format de l'image n'est pas supporté" +
                    "reportez moi l'information ALEX MARTIN");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unknown error in SaveImage for Exception:  {ex.GetType().ToString()}");
                ShowError("Une erreur lors de la sauvegarde de l'image.\n" +
                    "Cette erreur sera consignée dans le registre de l'application.");
            }
        }

        /// <summary>
        /// Pour obtenir les infos de l'image via les dimensions canvases.
        /// </summary>
        private static bool TryGetImageBounds(Image img, out Int32Rect rect)
        {
            // Fails for a missing image, an unset Canvas position (NaN) or a zero size.
            if (img == null)
            {
                rect = default(Int32Rect);
                return false;
            }

            double left = Canvas.GetLeft(img);
            double top = Canvas.GetTop(img);
            double width = img.ActualWidth;
            double height = img.ActualHeight;

            if (double.IsNaN(left) || double.IsNaN(top) || width <= 0 || height <= 0)
            {
                rect = default(Int32Rect);
                return false;
            }
            // The corners are taken before rotation. If the image has a RotateTransform, each
            // corner is passed with the rotation center and the angle to GeometryMath.RotatePoint.
            var rotateTransform = img.RenderTransform as RotateTransform;
            var points = new[]
            {
                new Point(left, top),
                new Point(left + width, top),
                new Point(left + width, top + height),
                new Point(left, top + height)
            };

            // If rotation transform exists, transform each point
            if (rotateTransform != null)
            {
                // The center of rotation is (left + width * RenderTransformOrigin.X, top + height * RenderTransformOrigin.Y)
                Point center = new Point(left + width * img.RenderTransformOrigin.X, top + height * img.RenderTransformOrigin.Y);
                for (int i = 0; i < 4; i++)
                {
                    points[i] = GeometryMath.RotatePoint(points[i], center, rotateTransform.Angle);
                }
            }

            Canvas parentCanvas = img.Parent as Canvas;

            // Rounding the box to whole pixels can leave a zero width or height for very thin
            // bounds, and then the method returns false.
            rect = GetClippedBoundingRect(points, parentCanvas);

            return rect.Width > 0 && rect.Height > 0;
        }

        private static Int32Rect GetClippedBoundingRect(Point[] pts, Canvas parentCanvas)
        {
            // Builds the axis-aligned box around the corners and clamps it to the canvas. Corners
            // spanning X -20 to 820 on an 800-wide canvas give X 0 to 800 and a width of 800.
            double minX = pts.Min(p => p.X);
            double minY = pts.Min(p => p.Y);
            double maxX = pts.Max(p => p.X);
            double maxY = pts.Max(p => p.Y);

            // Clipping to parent canvas to avoid exceeding bounds
            if (parentCanvas != null)
            {
                minX = GeometryMath.Clamp(minX, 0, parentCanvas.ActualWidth);
                maxX = GeometryMath.Clamp(maxX, 0, parentCanvas.ActualWidth);
                minY = GeometryMath.Clamp(minY, 0, parentCanvas.ActualHeight);
                maxY = GeometryMath.Clamp(maxY, 0, parentCanvas.ActualHeight);
            }

            return new Int32Rect(
                (int)Math.Round(minX),
                (int)Math.Round(minY),
                (int)Math.Round(maxX - minX),
                (int)Math.Round(maxY - minY));
        }

        /// <summary>
        /// The explicit implementation routes subscriptions to the private delegate, which
        /// RaisePropertyChanged invokes.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add => AddPropertyChangedHandler(value);
            remove => RemovePropertyChangedHandler(value);
        }

        internal void AddPropertyChangedHandler(PropertyChangedEventHandler handler)
        {
            _propertyChanged += handler;
        }

        internal void RemovePropertyChangedHandler(PropertyChangedEventHandler handler)
        {
            _propertyChanged -= handler;
        }

        internal void RaisePropertyChanged(string propertyName)
        {
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected override void OnClosed(EventArgs e)
        {
            // After closing, the move and state handlers are detached and the canvas is cleared,
            // which also detaches the shape handlers.
            base.OnClosed(e);
            drawingCanvas.MouseMove -= MainCanvas_MouseMove;
            StateChanged -= MainWindow_StateChanged;
            ClearCanvas();

            IDisposable disposableImage = _displayedImage as IDisposable;
            if (disposableImage != null)
            {
                disposableImage.Dispose();
            }
            _displayedImage = null;
            Log.Information("MainWindow closed");
        }

        /// <summary>
        /// Tourne l'image de 90 degrés dans le sens anti-horaire.
        /// </summary>
        private void RotateLeft(object sender, RoutedEventArgs e) => RotateImage(-90);


        /// <summary>
        /// Tourne l'image de 90 degrés dans le sens horaire.
        /// </summary>
        private void RotateRight(object sender, RoutedEventArgs e) => RotateImage(90);


        /// <summary>
        /// Rotation de l'image selon un angle, puis redimensionnement pour qu'elle tienne dans le canvas.
        /// </summary>
        private void RotateImage(double angle)
        {
            if (_displayedImage == null) return;

            // The first rotation installs a RotateTransform centered on the image; later rotations
            // add to its angle.
            RotateTransform transform = _displayedImage.RenderTransform as RotateTransform;
            if (transform == null)
            {
                transform = new RotateTransform(0);
                _displayedImage.RenderTransform = transform;
                _displayedImage.RenderTransformOrigin = new Point(0.5, 0.5);
            }

            // The % operator keeps the sign, so turning left from 0 gives -90. The Abs below
            // treats -90 and -270 like 90 and 270.
            transform.Angle = (transform.Angle + angle) % 360;

            BitmapSource bitmapSource = _displayedImage.Source as BitmapSource;
            if (bitmapSource == null) return;

            double currentAngle = Math.Abs(transform.Angle % 360);

            double epsilon = 0.0001;
            bool rotatedBy90or270 = Math.Abs(currentAngle - 90.0) < epsilon || Math.Abs(currentAngle - 270.0) < epsilon;

            double canvasWidth = drawingCanvas.ActualWidth;
            double canvasHeight = drawingCanvas.ActualHeight;

            // At 90 or 270 degrees the fit uses swapped dimensions, while Width and Height keep
            // the unrotated proportions because the transform turns the element. For a 1000 by 800
            // canvas and a 2000 by 1000 image turned 90 degrees, the ratios are 1.0 and 0.4,
            // giving Width 800 and Height 400 at left 100, top 200; turned about its center, the
            // image then covers 400 by 800.
            double effectiveImageWidth = rotatedBy90or270 ? bitmapSource.PixelHeight : bitmapSource.PixelWidth;
            double effectiveImageHeight = rotatedBy90or270 ? bitmapSource.PixelWidth : bitmapSource.PixelHeight;

            double ratioWidth = canvasWidth / effectiveImageWidth;
            double ratioHeight = canvasHeight / effectiveImageHeight;

            double ratio = Math.Min(ratioWidth, ratioHeight);

            _displayedImage.Width = bitmapSource.PixelWidth * ratio;
            _displayedImage.Height = bitmapSource.PixelHeight * ratio;

            // UpdateLayout runs a layout pass, so the new size is measured before positioning.
            _displayedImage.UpdateLayout();
            drawingCanvas.UpdateLayout();

            // Centering uses the unrotated size. With the transform origin at the element's
            // center, the turned image stays centered too.
            Canvas.SetLeft(_displayedImage, (canvasWidth - _displayedImage.Width) / 2);
            Canvas.SetTop(_displayedImage, (canvasHeight - _displayedImage.Height) / 2);

            Log.Information("Image rotated to {Angle} degrees", transform.Angle);
        }

        private static void ShowError(string message)
        {
            MessageBox.Show(message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Ouvre une image externe pour l'éditer.
        /// </summary>
        /// <param name="path">Le chemin d'accés de l'image externe</param>
        internal void OpenImage(string path)
        {
            // LoadImage sets the path, and it is then cleared so that SaveAndClose asks where to
            // save.
            LoadImage(path);
            SetImagePath(null);

            Log.Information("Image accessed from {imageRelPath}", path);
        }

        /// <summary>
        /// Cache la fenêtre pendant l'affichage de la fenêtre de licence.
        /// </summary>
        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // The window hides while the license callback runs and shows again when it returns.
            // The callback's result is not used.
            Hide();
            ShowLicenseWindow?.Invoke();
            Show();
        }

        /// <summary>
        /// Change l'opacité du fond du canvas.
        /// </summary>
        private void cmbBackgroundOpacity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo != null && combo.SelectedIndex >= 0)
            {
                // The index stands in for the opacity because the list in InitializePaint holds
                // 0.0 to 1.0 in steps of 0.1. Index 3 gives 0.3 and an alpha of (byte)76.5, which
                // is 76.
                double opacity = combo.SelectedIndex / 10.0; // Since the items are 0.0 to 1.0
                byte opacityAlpha = (byte)(opacity * 255);
                // A zero alpha is raised to 1, so the lowest step still gives a non-empty fill.
                if (opacityAlpha == 0)
                {
                    opacityAlpha = 1;
                }

                // Only the alpha varies; the RGB part is fixed.
                var color = Color.FromArgb(opacityAlpha, 52, 73, 94);

                drawingCanvas.Background = new SolidColorBrush(color);
                Log.Information("Background opacity set to {Opacity} with alpha {Alpha}", opacity, opacityAlpha);
            }
        }
    }
}

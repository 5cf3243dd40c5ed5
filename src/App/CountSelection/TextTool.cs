using Scopemate.Models;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace App.CountSelection
{
    /// <summary>
    /// Text: a click opens a text box that Return turns into a text. Clicking a text with the
    /// text tool edits it, with the eraser removes it, and otherwise picks it up to move until
    /// the next click.
    /// </summary>
    internal sealed class TextTool
    {
        private readonly Canvas _canvas;
        private readonly ScopeToolbar _toolbar;
        private UndoManager _undoManager;
        private readonly List<TextBlock> _texts = new List<TextBlock>();
        /// <summary>Open text boxes; each one's Tag holds the text it edits, or null for a new text.</summary>
        private readonly List<TextBox> _editors = new List<TextBox>();
        private TextBlock _dragged;
        private Point _dragFrom;
        private int _fontSize;
        private FontFamily _fontFamily;
        private Color _color;

        /// <summary>Creates the text tool, starting from the toolbar's font size, font and colour.</summary>
        internal TextTool(Canvas canvas, ScopeToolbar toolbar)
        {
            _canvas = canvas;
            _toolbar = toolbar;
            _fontSize = toolbar.GetSelectedSize();
            _fontFamily = toolbar.GetSelectedFont();
            _color = toolbar.GetColor();
        }

        /// <summary>Sets the undo manager that records new, edited, moved and erased texts.</summary>
        internal void SetUndoManager(UndoManager undoManager)
        {
            _undoManager = undoManager;
        }

        /// <summary>Opens an empty text box at the clicked point.</summary>
        internal void StartText(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(_canvas);
            OpenEditor(string.Empty, position.X, position.Y, null);
        }

        /// <summary>True while a text is picked up and follows the mouse.</summary>
        internal bool IsDragging()
        {
            return _dragged != null;
        }

        /// <summary>Centres the picked-up text on the point and brings it to the front.</summary>
        internal void MoveTo(Point point)
        {
            if (_dragged == null)
            {
                return;
            }
            Canvas.SetLeft(_dragged, point.X - _dragged.ActualWidth / 2);
            Canvas.SetTop(_dragged, point.Y - _dragged.ActualHeight / 2);
            _canvas.Children.Remove(_dragged);
            _canvas.Children.Add(_dragged);
        }

        /// <summary>True while a text box is open.</summary>
        internal bool IsEditing()
        {
            return _editors.Count > 0;
        }

        /// <summary>Takes every text and open text box off the canvas and detaches their handlers.</summary>
        internal void RemoveAll()
        {
            foreach (TextBlock text in _texts)
            {
                text.MouseLeftButtonDown -= Text_MouseLeftButtonDown;
                _canvas.Children.Remove(text);
            }
            foreach (TextBox editor in _editors)
            {
                editor.KeyDown -= Editor_KeyDown;
                _canvas.Children.Remove(editor);
            }
        }

        /// <summary>Forgets every text, open text box and picked-up text.</summary>
        internal void Clear()
        {
            _texts.Clear();
            _editors.Clear();
            _dragged = null;
        }

        /// <summary>Closes open text boxes without saving (an edited text comes back as it was) and puts a picked-up text back where it was.</summary>
        internal void Cancel()
        {
            foreach (TextBox editor in _editors.ToList())
            {
                CloseEditor(editor);
                if (editor.Tag is TextBlock original)
                {
                    Attach(original);
                }
            }
            if (_dragged != null)
            {
                Canvas.SetLeft(_dragged, _dragFrom.X);
                Canvas.SetTop(_dragged, _dragFrom.Y);
                _dragged = null;
            }
        }

        /// <summary>Sets the font size of new texts and of the open text boxes.</summary>
        internal void SetFontSize(int size)
        {
            _fontSize = size;
            _editors.ForEach(editor => editor.FontSize = size);
        }

        /// <summary>Sets the font of new texts and of the open text boxes.</summary>
        internal void SetFontFamily(FontFamily fontFamily)
        {
            _fontFamily = fontFamily;
            _editors.ForEach(editor => editor.FontFamily = fontFamily);
        }

        /// <summary>Sets the colour of new texts and of the open text boxes, with a backing that keeps them readable.</summary>
        internal void SetColor(Color color)
        {
            _color = color;
            _editors.ForEach(editor =>
            {
                editor.Foreground = RenderHelper.CreateBrush(color);
                editor.Background = ContrastBrush(color);
            });
        }

        private void OpenEditor(string text, double left, double top, TextBlock original)
        {
            TextBox editor = new TextBox
            {
                Text = text,
                Tag = original,
                Foreground = RenderHelper.CreateBrush(_color),
                Background = ContrastBrush(_color),
                FontFamily = _fontFamily,
                FontSize = _fontSize
            };
            Canvas.SetLeft(editor, left);
            Canvas.SetTop(editor, top);
            editor.KeyDown += Editor_KeyDown;
            // Focus is taken once the box is laid out; before that Focus has no effect.
            editor.Loaded += (sender, e) => Keyboard.Focus(editor);
            _canvas.Children.Add(editor);
            _editors.Add(editor);
        }

        private void CloseEditor(TextBox editor)
        {
            editor.KeyDown -= Editor_KeyDown;
            _canvas.Children.Remove(editor);
            _editors.Remove(editor);
            Keyboard.Focus(_canvas);
        }

        /// <summary>
        /// Return turns the box into a text and records it for undo (an edit as a swap with the
        /// old text); an empty box is dropped.
        /// </summary>
        private void Editor_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox editor))
            {
                return;
            }
            // Escape never arrives here: the window's PreviewKeyDown takes it and calls Cancel.
            if (e.Key != Key.Return)
            {
                return;
            }
            e.Handled = true;
            TextBlock original = editor.Tag as TextBlock;
            CloseEditor(editor);
            if (string.IsNullOrEmpty(editor.Text))
            {
                if (original != null)
                {
                    Attach(original);
                }
                return;
            }
            TextBlock text = new TextBlock
            {
                Text = editor.Text,
                Foreground = RenderHelper.CreateBrush(_color),
                FontFamily = _fontFamily,
                FontSize = _fontSize
            };
            Canvas.SetLeft(text, Canvas.GetLeft(editor));
            Canvas.SetTop(text, Canvas.GetTop(editor));
            Attach(text);
            if (original == null)
            {
                _undoManager?.RecordAction(() => Detach(text), () => Attach(text), ToolEnum.Text);
            }
            else
            {
                _undoManager?.RecordAction(() => { Detach(text); Attach(original); }, () => { Detach(original); Attach(text); }, ToolEnum.Text);
            }
            Log.Information("Text placed at ({Left}, {Top})", Canvas.GetLeft(text), Canvas.GetTop(text));
        }

        /// <summary>
        /// Eraser: removes the text as one undo step. Text tool: opens it for editing. Otherwise the
        /// first click picks it up and the next drops it, recording the move for undo.
        /// </summary>
        private void Text_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock text = (TextBlock)sender;
            e.Handled = true;
            if (_toolbar.GetTool() == ToolEnum.Eraser)
            {
                Detach(text);
                _undoManager?.RecordAction(() => Attach(text), () => Detach(text), ToolEnum.Text);
                Log.Information("Text erased");
                return;
            }
            if (_toolbar.GetTool() == ToolEnum.Text)
            {
                Detach(text);
                OpenEditor(text.Text, Canvas.GetLeft(text), Canvas.GetTop(text), text);
                return;
            }
            if (_dragged != text)
            {
                _dragged = text;
                _dragFrom = new Point(Canvas.GetLeft(text), Canvas.GetTop(text));
                return;
            }
            Point from = _dragFrom;
            Point to = new Point(Canvas.GetLeft(text), Canvas.GetTop(text));
            _dragged = null;
            if (from != to)
            {
                _undoManager?.RecordAction(() => MoveTo(text, from), () => MoveTo(text, to), ToolEnum.Text);
            }
        }

        private static void MoveTo(TextBlock text, Point point)
        {
            Canvas.SetLeft(text, point.X);
            Canvas.SetTop(text, point.Y);
        }

        /// <summary>
        /// Translucent white behind dark colours and translucent black behind light ones, judged
        /// by Rec. 601 brightness.
        /// </summary>
        private static Brush ContrastBrush(Color color)
        {
            if ((0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255 > 0.5)
            {
                return new SolidColorBrush(Color.FromArgb(175, 0, 0, 0));
            }
            return new SolidColorBrush(Color.FromArgb(175, 255, 255, 255));
        }

        private void Attach(TextBlock text)
        {
            if (!_canvas.Children.Contains(text))
            {
                _canvas.Children.Add(text);
            }
            if (!_texts.Contains(text))
            {
                _texts.Add(text);
            }
            // Removed first so the handler is never attached twice after several redos.
            text.MouseLeftButtonDown -= Text_MouseLeftButtonDown;
            text.MouseLeftButtonDown += Text_MouseLeftButtonDown;
        }

        private void Detach(TextBlock text)
        {
            text.MouseLeftButtonDown -= Text_MouseLeftButtonDown;
            _canvas.Children.Remove(text);
            _texts.Remove(text);
            // A text taken off the canvas no longer follows the pointer.
            if (_dragged == text)
            {
                _dragged = null;
            }
        }
    }
}

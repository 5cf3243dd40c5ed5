using Scopemate.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace App.CountSelection
{
    /// <summary>
    /// Keeps the undo and redo history of the drawing canvas as pairs of actions recorded by the
    /// tools after each change.
    /// </summary>
    internal sealed class UndoManager : INotifyPropertyChanged
    {
        private readonly Canvas _canvas;
        private readonly Stack<(Action Undo, Action Redo, ToolEnum Tool)> _undoSteps = new Stack<(Action Undo, Action Redo, ToolEnum Tool)>();
        private readonly Stack<(Action Undo, Action Redo, ToolEnum Tool)> _redoSteps = new Stack<(Action Undo, Action Redo, ToolEnum Tool)>();
        private readonly List<UIElement> _registeredElements = new List<UIElement>();

        /// <summary>Creates an empty history for the given canvas.</summary>
        internal UndoManager(Canvas canvas)
        {
            _canvas = canvas;
        }

        /// <summary>Raised, as the all-properties change, when the history changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>True when there is a step to undo.</summary>
        public bool CanUndo => _undoSteps.Count > 0;

        /// <summary>True when there is an undone step to redo.</summary>
        public bool CanRedo => _redoSteps.Count > 0;

        /// <summary>Records a change that has just been made as an undo/redo pair and drops the redo steps.</summary>
        internal void RecordAction(Action undo, Action redo, ToolEnum tool)
        {
            _undoSteps.Push((undo, redo, tool));
            _redoSteps.Clear();
            RaiseChanged();
            Log.Debug("Undo step recorded for {Tool}", tool);
        }

        /// <summary>Records a change of a rectangle's place, size or style, from the snapshot taken before it to its state now.</summary>
        internal void RecordModification(Rectangle rectangle, ToolEnum tool, RectangleSnapshot before)
        {
            RectangleSnapshot after = RectangleSnapshot.Capture(rectangle);
            RecordAction(() => before.Restore(rectangle), () => after.Restore(rectangle), tool);
        }

        /// <summary>Registers an element (a lock strip) that undo and redo must never leave off the canvas.</summary>
        internal void RegisterElement(UIElement element)
        {
            if (!_registeredElements.Contains(element))
            {
                _registeredElements.Add(element);
            }
        }

        /// <summary>Undoes the last recorded step and makes it redoable.</summary>
        internal void Undo()
        {
            if (_undoSteps.Count == 0)
            {
                return;
            }
            (Action Undo, Action Redo, ToolEnum Tool) step = _undoSteps.Pop();
            _redoSteps.Push(step);
            Run(step.Undo, step.Tool);
            Log.Information("Undo of {Tool}", step.Tool);
        }

        /// <summary>Redoes the last undone step and makes it undoable again.</summary>
        internal void Redo()
        {
            if (_redoSteps.Count == 0)
            {
                return;
            }
            (Action Undo, Action Redo, ToolEnum Tool) step = _redoSteps.Pop();
            _undoSteps.Push(step);
            Run(step.Redo, step.Tool);
            Log.Information("Redo of {Tool}", step.Tool);
        }

        /// <summary>Forgets every undo and redo step.</summary>
        internal void ClearHistory()
        {
            _undoSteps.Clear();
            _redoSteps.Clear();
            RaiseChanged();
        }

        /// <summary>Drops every PropertyChanged subscriber, so the closed window is no longer told of changes.</summary>
        internal void Unsubscribe()
        {
            PropertyChanged = null;
        }

        /// <summary>
        /// Runs one side of a step, then puts back at the bottom any registered element that the
        /// step left off the canvas.
        /// </summary>
        private void Run(Action action, ToolEnum tool)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Undo or redo of {Tool} failed", tool);
            }
            foreach (UIElement element in _registeredElements)
            {
                if (!_canvas.Children.Contains(element))
                {
                    _canvas.Children.Insert(0, element);
                }
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}

/*
 * Keeps bounded undo and redo histories of a project as JSON snapshots made with default
 * serializer options, separate from the file service's options. SaveState is called before a
 * change: it pushes a snapshot and clears redo. Undo and Redo each push the caller's current
 * project onto the opposite stack and return a new copy deserialized from the popped snapshot. The
 * caller must replace its project with that copy.
 */
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Services.Persistence;

public class UndoRedoManager
{
    private readonly Stack<string> _undoStack = new();
    private readonly Stack<string> _redoStack = new();

    public void SaveState(ProjectDocument project)
    {
        if (project == null)
            return;

        string json = JsonSerializer.Serialize(project);
        _undoStack.Push(json);

        // Any new change makes the redo history invalid.
        _redoStack.Clear();

        int undoCount = _undoStack.Count;
        int maxSteps = ProjectConstants.MaxUndoSteps;
        // Trimming keeps only the newest maxSteps snapshots. Take reads a stack from the top, so
        // with a limit of 3 and A, B, C, D pushed, Take gives D, C, B. Reverse gives B, C, D, and
        // pushing them back leaves D on top and drops A.
        if (undoCount > maxSteps)
        {
            List<string> kept = _undoStack.Take(maxSteps).Reverse().ToList();
            _undoStack.Clear();
            foreach (string state in kept)
                _undoStack.Push(state);
        }
    }

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public ProjectDocument? Undo(ProjectDocument currentProject)
    {
        if (!CanUndo)
            return null;

        string currentJson = JsonSerializer.Serialize(currentProject);
        _redoStack.Push(currentJson);

        string targetJson = _undoStack.Pop();
        ProjectDocument restoredProject = JsonSerializer.Deserialize<ProjectDocument>(targetJson)!;
        return restoredProject;
    }

    public ProjectDocument? Redo(ProjectDocument currentProject)
    {
        if (!CanRedo)
            return null;

        string currentJson = JsonSerializer.Serialize(currentProject);
        _undoStack.Push(currentJson);

        string targetJson = _redoStack.Pop();
        ProjectDocument restoredProject = JsonSerializer.Deserialize<ProjectDocument>(targetJson)!;
        return restoredProject;
    }
}

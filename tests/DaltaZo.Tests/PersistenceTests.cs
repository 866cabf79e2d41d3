using DaltaZo.Services.Persistence;

namespace DaltaZo.Tests;

/// <summary>
/// Only the paths that never build a project document run here: the document's plane holds
/// WPF 3D types, which do not load on Linux.
/// </summary>
public class PersistenceTests
{
    [Fact]
    public void OpeningAMissingProjectFileFailsWithItsName()
    {
        var path = Path.Combine(TestEnvironment.Root, "absent.json");
        var error = Assert.Throws<FileNotFoundException>(() => new JsonProjectFileService().Load(path));
        Assert.Contains(path, error.Message);
    }

    [Fact]
    public void UndoAndRedoWithoutHistoryChangeNothing()
    {
        var history = new UndoRedoManager();
        history.SaveState(null);

        Assert.False(history.CanUndo);
        Assert.False(history.CanRedo);
        Assert.Null(history.Undo(null));
        Assert.Null(history.Redo(null));
        Assert.False(history.CanRedo);
    }
}

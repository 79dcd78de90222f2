using CylaVan.ViewModels.Audiobooks;

namespace CylaVan.Services.ContextMenus;

/// <summary>
/// The part list menu of an audiobook: batch-editing the tags of the selected parts, offered from two
/// selected parts up (one part is edited in the book editor).
/// </summary>
public sealed class AudiobookPartMenuBuilder : ContextMenuBuilderBase<AudiobookPartRowViewModel>
{
    private readonly Func<IReadOnlyList<AudiobookPartRowViewModel>, Task> _onBatchEdit;

    public AudiobookPartMenuBuilder(Func<IReadOnlyList<AudiobookPartRowViewModel>, Task> onBatchEdit)
    {
        _onBatchEdit = onBatchEdit;
    }

    protected override IEnumerable<(MenuGroup, System.Windows.Controls.MenuItem?)> BuildItems(
        AudiobookPartRowViewModel target, IReadOnlyList<AudiobookPartRowViewModel> selection)
    {
        yield return (MenuGroup.BulkOps, Item($"✏ Edit Selected Parts ({selection.Count})…",
            async () => await _onBatchEdit(selection), enabled: selection.Count > 1));
    }
}

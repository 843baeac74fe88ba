/*
 * Assembles the assistant's tool set and the folder guard those tools check paths against.
 * UserFolders builds a PathGuard over the workspace, Desktop, Documents and Downloads, and that
 * guard is meant to be passed to Create, which hands it to every file and document tool. Create
 * returns the tools in a fixed order.
 */
using Obrovex.Core.Profile;
using Obrovex.Core.Safety;
using Obrovex.Core.Tools;

namespace Obrovex.Tools;

/// <summary>The production desk. Order is reading order: open → look → act → files → destroy.</summary>
public static class DefaultTools
{
    /// <summary>
    /// One guard instance is shared by all tools that take paths, and backupFolder goes only to the
    /// update, format and edit tools. When attachments is null, the two Excel tools each receive
    /// their own new Attachments instance rather than a shared one.
    /// </summary>
    public static IReadOnlyList<ITool> Create(
        PathGuard guard,
        AppCatalog apps,
        TimeProvider clock,
        string backupFolder,
        ProfileStore? profile = null,
        Attachments? attachments = null) =>
        [
            new OpenAppTool(apps),
            new ListWindowsTool(),
            new FocusWindowTool(),
            new DateTimeTool(clock),
            new VolumeTool(),
            new ShutdownTool(),
            new CancelShutdownTool(),
            new FindFilesTool(guard),
            new OpenFileTool(guard),
            new ReadFileTool(guard),
            new CreateFolderTool(guard),
            new MoveFileTool(guard),
            new RecycleFileTool(guard),
            new CreateLetterTool(guard, clock, profile),
            new UpdateLetterTool(guard, backupFolder, profile),
            new FormatWordTool(guard, backupFolder),
            new WordEditTool(guard, backupFolder),
            new ExcelDescribeTool(attachments ?? new Attachments()),
            new ExcelFilterTool(attachments ?? new Attachments(), guard, clock),
        ];

    /// <summary>The real folders the user works in — the workspace, Desktop, Documents and Downloads.</summary>
    public static PathGuard UserFolders(string workspace, Attachments? attachments = null) => new(
        [
            workspace,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        ],
        attachments);
}

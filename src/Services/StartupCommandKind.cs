/*
 * Names the two startup commands: opening files or comparing them.
 */
namespace NcCodeEditor.Services;

internal enum StartupCommandKind
{
    OpenFiles,
    Compare
}

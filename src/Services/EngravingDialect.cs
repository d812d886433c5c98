/*
 * Names the two engraving dialects the services can distinguish.
 */
using System.Numerics;

namespace NcCodeEditor.Services;

internal enum EngravingDialect
{
    Iso,
    Heidenhain
}

using System.Numerics;
using NcCodeEditor.IO;

namespace NcCodeEditor.Services;

internal enum EngravingDialect
{
    Iso,
    Heidenhain
}

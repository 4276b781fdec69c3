/*
 * Immutable record describing an installed model folder, its size, file count and active flag.
 */
using Lorbeza.Core;

namespace Lorbeza.App;

public sealed record InstalledModel(string Name, string Directory, string Type, long SizeBytes, int FileCount, bool Active);

namespace Seeker;

/// <summary>
/// An indexed folder: its catalog id, its path, how many files it holds, and whether it is indexed.
/// </summary>
public sealed record FolderRecord(int Id, string Path, long Files, bool Indexed);

/// <param name="Files">How many files the index knows about in total, in any state.</param>
/// <param name="TextIndexed">Of those, how many hold extracted text a search can rank.</param>
/// <param name="NameOnly">Of those, how many are known only by their names.</param>
/// <param name="Folders">How many indexed folders the counts cover.</param>
public sealed record StoreStatistics(long Files, long TextIndexed, long NameOnly, int Folders);

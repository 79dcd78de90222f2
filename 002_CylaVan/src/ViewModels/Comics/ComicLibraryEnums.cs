namespace CylaVan.ViewModels.Comics;

/// <summary>The three levels of the comics library: publishers, a publisher's series, a series' issues.</summary>
public enum LibraryLevel
{
    Publishers,
    Series,
    Issues
}

/// <summary>Which way a level change slides: Forward goes deeper, Back goes up.</summary>
public enum NavigationDirection
{
    Forward,
    Back
}

/// <summary>
/// A series' state on its card: Healthy (provider ids and every issue identified), NeedsReview
/// (provider ids, but issues without metadata), NoMetadata (no provider id at all).
/// </summary>
public enum SeriesStatus
{
    Healthy,
    NeedsReview,
    NoMetadata
}

/// <summary>
/// An issue row's state: Complete (identified at a provider), NeedsReview (in the database without a
/// provider id), NotInDb (a file in the folder with no database row), Missing (listed by a provider, no file).
/// </summary>
public enum IssueStatus
{
    Complete,
    NeedsReview,
    NotInDb,
    Missing
}

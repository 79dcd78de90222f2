namespace CylaVan.ViewModels.Movies;

/// <summary>Which way the movie library last moved, so the view slides the right way.</summary>
public enum MovieNavDirection
{
    Forward,
    Back
}

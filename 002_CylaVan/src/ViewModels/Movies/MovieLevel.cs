namespace CylaVan.ViewModels.Movies;

/// <summary>The screen the movie library shows: the poster grid or one movie's detail.</summary>
public enum MovieLevel
{
    Grid,
    Detail
}

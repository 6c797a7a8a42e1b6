namespace Evsaria.Application;

/// <summary>The seam where fault injection meets the storage code.</summary>
public interface IFaultProbe
{
    /// <summary>Called at a named stage.</summary>
    void Hit(string stage);
}

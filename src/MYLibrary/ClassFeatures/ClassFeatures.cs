namespace MYLibrary.ClassFeatures
{
    /// <summary>Marks a class that the container keeps as one shared instance.</summary>
    public interface ISingleton
    {
    }

    /// <summary>An object told apart from its kind by its instance id.</summary>
    public interface IDistinguishable
    {
        string InstanceID { get; }

        string Description { get; }
    }
}

namespace MYLibrary.Bindings.Interfaces
{
    /// <summary>Marks a view made only for the designer; BootStrapper does not register it.</summary>
    public interface IMockView
    {
    }

    /// <summary>Marks a view model made only for the designer; BootStrapper does not register it.</summary>
    public interface IMockViewModel
    {
    }
}

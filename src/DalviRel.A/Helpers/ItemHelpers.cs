namespace DalviRel.A.Helpers
{
    /// <summary>An item of a combo box that shows its value.</summary>
    public class ComboBoxItemHelper<T>
    {
        public T Value { get; set; }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>A named color to choose for a plot.</summary>
    public class ColorHelper
    {
        public ColorHelper(string name, System.Windows.Media.Color color)
        {
            Name = name;
            Color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public string Name { get; }

        public System.Drawing.Color Color { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}

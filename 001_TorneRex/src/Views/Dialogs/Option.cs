namespace TorneRex
{
    /// <summary>
    /// One choice of a drop-down list: the text shown and the value it stands for (an enum member or a position).
    /// </summary>
    internal class Option
    {
        public Option(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public int Value { get; }

        /// <summary>
        /// Returns Name, so a list that binds the object itself displays the label.
        /// </summary>
        public override string ToString() => Name;
    }
}

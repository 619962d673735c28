/*
 * Holds a string name paired with an integer value, both publicly mutable fields.
 */
namespace norbenex
{
    internal class NamedValue
    {
        public string Name;
        public int Value;
        public NamedValue(string name, int value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}

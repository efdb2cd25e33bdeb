namespace GSPROController.Models
{
    /// <summary>
    /// One button: the HID keycode and modifier it sends, its label, and how long it is held.
    /// </summary>
    public class ButtonMapping
    {
        public int Index { get; set; }
        public int Keycode { get; set; }
        public int Modifier { get; set; }
        public string Label { get; set; } = string.Empty;
        public int HoldMs { get; set; }

        public ButtonMapping() { }

        public ButtonMapping(int index, int keycode, int modifier, string label, int holdMs)
        {
            Index = index;
            Keycode = keycode;
            Modifier = modifier;
            Label = label;
            HoldMs = holdMs;
        }

        public ButtonMapping Clone() => new(Index, Keycode, Modifier, Label, HoldMs);
    }
}

using System.Collections.Generic;
using System.Linq;

namespace GSPROController.Models
{
    /// <summary>
    /// A button-mapping profile. A new profile already holds 14 mappings, Index 0 to 13, so the
    /// templates can fill Buttons[0] through [13].
    /// </summary>
    public class Profile
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Brand { get; set; }
        public string Simulator { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int[] Color { get; set; } = new[] { 0x21, 0x96, 0xF3 };
        public bool IsFactory { get; set; }
        public int Version { get; set; }
        public List<ButtonMapping> Buttons { get; set; } =
            Enumerable.Range(0, 14).Select(i => new ButtonMapping { Index = i }).ToList();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using GSPROController.Models;

namespace GSPROController.Services
{
    /// <summary>
    /// Profile data structure for the community library
    /// </summary>
    public class PublishedProfile
    {
        public string Id { get; set; } = "";  // Firestore document ID
        public string Name { get; set; } = "";
        public string Author { get; set; } = "";
        public string Simulator { get; set; } = "GSPRO";
        public string Category { get; set; } = "GSPRO";
        public string Description { get; set; } = "";
        public int[] Color { get; set; } = new[] { 0x21, 0x96, 0xF3 };  // Default blue
        /// <summary>
        /// Defaults to the current UTC time. FromProfile does not set it, so a published profile
        /// carries the time this object was created.
        /// </summary>
        public DateTime PublishedAt { get; set; } = DateTime.UtcNow;
        public List<ButtonMapping> Buttons { get; set; } = new();
        public int Downloads { get; set; } = 0;

        /// <summary>
        /// Create a PublishedProfile from a local Profile
        /// </summary>
        public static PublishedProfile FromProfile(Profile profile, string author, string description, string? category = null)
        {
            return new PublishedProfile
            {
                Name = profile.Name,
                Author = author,
                Simulator = profile.Simulator,
                Category = category ?? profile.Brand ?? "GSPRO",
                Description = description,
                Color = profile.Color,
                Downloads = 0,
                Buttons = profile.Buttons.Select(b => b.Clone()).ToList()
            };
        }

        /// <summary>
        /// Convert to a local profile format for import
        /// </summary>
        public Profile ToProfile()
        {
            var profile = new Profile
            {
                Name = Name,
                Author = Author,
                Simulator = Simulator,
                Description = Description,
                Color = Color,
                IsFactory = false  // Downloaded community profiles are never factory
            };

            // Copy buttons (up to 14)
            for (int i = 0; i < Buttons.Count && i < 14; i++)
            {
                // Fills slots of the new profile's existing Buttons list, one per published
                // button. Buttons past the fourteenth are dropped, and unfilled slots keep what
                // Profile puts there.
                profile.Buttons[i] = Buttons[i].Clone();
            }

            return profile;
        }
    }
}

/*
 * Stores Profile objects as indented JSON files in a per-user roaming ApplicationData folder, and
 * also supplies five built-in templates. SaveProfileLocallyAsync turns the profile name into a
 * file name and writes through ExportProfileAsync. GetSavedProfilesAsync reads each file back
 * through ImportProfileAsync, so both directions use the same default serializer settings. The
 * file methods do not throw; failures become false, null or a shorter list. The templates are
 * built fresh on each call and are never written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using GSPROController.Models;

namespace GSPROController.Services
{
    public class ProfileService
    {
        /// <summary>
        /// Created by the constructor, so later reads and writes can assume the folder exists.
        /// </summary>
        private readonly string _profilesDirectory;
        private readonly string _imagesDirectory;

        /// <summary>
        /// Both folders are created eagerly. CreateDirectory does nothing when a folder already
        /// exists, but any failure here throws out of the constructor.
        /// </summary>
        public ProfileService()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _profilesDirectory = Path.Combine(appData, "GSPROController", "Profiles");
            _imagesDirectory = Path.Combine(appData, "GSPROController", "Images");
            
            Directory.CreateDirectory(_profilesDirectory);
            Directory.CreateDirectory(_imagesDirectory);
        }

        public async Task<bool> ExportProfileAsync(Profile profile, string filePath)
        {
            try
            {
                // Default options keep property names as declared, unlike the camelCase keys of
                // the focus helper config. ImportProfileAsync reads with the same defaults, so the
                // two match.
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(profile, options);
                // Any existing file at filePath is replaced.
                await File.WriteAllTextAsync(filePath, json);
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as a bad path or denied access, gives false with no detail.
                return false;
            }
        }

        public async Task<Profile?> ImportProfileAsync(string filePath)
        {
            try
            {
                // A missing file or malformed JSON is caught and gives null, and so does a file
                // holding the JSON literal null.
                var json = await File.ReadAllTextAsync(filePath);
                // Default matching is case-sensitive, so keys written in another casing leave
                // those properties at their defaults.
                return JsonSerializer.Deserialize<Profile>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<List<Profile>> GetSavedProfilesAsync()
        {
            var profiles = new List<Profile>();
            try
            {
                // Only top-level .json files are read, in whatever order the file system returns
                // them.
                var files = Directory.GetFiles(_profilesDirectory, "*.json");
                foreach (var file in files)
                {
                    // Files that fail to parse are skipped silently, because ImportProfileAsync
                    // returns null instead of throwing.
                    var profile = await ImportProfileAsync(file);
                    if (profile != null)
                    {
                        profiles.Add(profile);
                    }
                }
            }
            catch { }
            // If listing the folder fails, the list comes back empty.
            return profiles;
        }

        public async Task<bool> SaveProfileLocallyAsync(Profile profile)
        {
            try
            {
                // A null Name throws inside SanitizeFileName and ends as false through the catch.
                // Names that differ only in invalid characters map to one file, and the later save
                // replaces the earlier one.
                var fileName = SanitizeFileName(profile.Name) + ".json";
                var filePath = Path.Combine(_profilesDirectory, fileName);
                return await ExportProfileAsync(profile, filePath);
            }
            catch
            {
                return false;
            }
        }

        // Built-in templates
        public List<Profile> GetBuiltInTemplates()
        {
            // Each call returns new instances, so a caller may edit them freely. List order is not
            // Index order: positions 0 to 4 hold Index 0, 2, 1, 4 and 3.
            return new List<Profile>
            {
                CreateGSPROTemplate(),
                CreateBushnellTemplate(),
                CreateForesightTemplate(),
                CreateProteeTemplate(),
                CreateUneekorTemplate()
            };
        }

        /// <summary>
        /// Each template fills slots 0 through 13, so Buttons must accept those indices. The first
        /// ButtonMapping argument always repeats the slot number.
        /// </summary>
        private Profile CreateGSPROTemplate()
        {
            var profile = new Profile
            {
                Index = 0,
                Name = "GSPRO",
                Brand = "GSPRO",
                Simulator = "GSPRO",
                Author = "Built-in",
                Description = "Default GSPRO golf simulator shortcuts",
                Color = new[] { 33, 150, 243 },
                IsFactory = true
            };

            // Button 1 (Green) - Left
            profile.Buttons[0] = new ButtonMapping(0, 80, 0, "Left", 0);
            // Button 2 (Red) - Right
            profile.Buttons[1] = new ButtonMapping(1, 79, 0, "Right", 0);
            // Button 3 (Blue) - Up
            profile.Buttons[2] = new ButtonMapping(2, 82, 0, "Up", 0);
            // Button 4 (Yellow) - Down
            profile.Buttons[3] = new ButtonMapping(3, 81, 0, "Down", 0);
            // Green Top - Scorecard
            profile.Buttons[4] = new ButtonMapping(4, 23, 0, "Scorecard", 0);
            // Yellow Top - Flyover
            profile.Buttons[5] = new ButtonMapping(5, 18, 0, "Flyover", 0);
            // Red Top - Heat Map
            profile.Buttons[6] = new ButtonMapping(6, 28, 0, "Heat Map", 0);
            // Blue Top - Reset Aim
            profile.Buttons[7] = new ButtonMapping(7, 4, 0, "Reset Aim", 0);
            // RT - Tee Right
            profile.Buttons[8] = new ButtonMapping(8, 25, 0, "Tee Right", 0);
            // LT - Tee Left
            profile.Buttons[9] = new ButtonMapping(9, 6, 0, "Tee Left", 0);
            // Right LT - Putt
            profile.Buttons[10] = new ButtonMapping(10, 24, 0, "Putt", 0);
            // Right RT - Target
            profile.Buttons[11] = new ButtonMapping(11, 13, 0, "Target", 0);
            // Menu - Mulligan
            profile.Buttons[12] = new ButtonMapping(12, 16, 1, "Mulligan", 1500);
            // Options - Fast Forward
            profile.Buttons[13] = new ButtonMapping(13, 44, 0, "Fast Forward", 0);

            // Slot 12 above is the only mapping in any template whose third and fifth arguments
            // are nonzero, at 1 and 1500.
            return profile;
        }

        /// <summary>
        /// Its mappings match the Index 2 template slot for slot and only the descriptive fields
        /// differ, so editing one template leaves the other unchanged.
        /// </summary>
        private Profile CreateForesightTemplate()
        {
            var profile = new Profile
            {
                Index = 1,
                Name = "Foresight",
                Brand = "Foresight Sports",
                Simulator = "FSX Play / FSX 2020",
                Author = "Built-in",
                Description = "Foresight Sports FSX Play shortcuts",
                Color = new[] { 0, 188, 212 },
                IsFactory = true
            };

            // Based on Foresight Sports FSX Play default shortcuts
            profile.Buttons[0] = new ButtonMapping(0, 9, 0, "Fast Forward", 0);
            profile.Buttons[1] = new ButtonMapping(1, 16, 0, "Mulligan", 0);
            profile.Buttons[2] = new ButtonMapping(2, 25, 0, "Pin View", 0);
            profile.Buttons[3] = new ButtonMapping(3, 10, 0, "Green Grid", 0);
            profile.Buttons[4] = new ButtonMapping(4, 54, 0, "Aim Left", 0);
            profile.Buttons[5] = new ButtonMapping(5, 55, 0, "Aim Right", 0);
            profile.Buttons[6] = new ButtonMapping(6, 7, 0, "Drop Ball", 0);
            profile.Buttons[7] = new ButtonMapping(7, 18, 0, "Flyover", 0);
            profile.Buttons[8] = new ButtonMapping(8, 6, 0, "Camera", 0);
            profile.Buttons[9] = new ButtonMapping(9, 22, 0, "Scorecard", 0);
            // Slots 10 to 13 carry the same four values in all four non-zero-Index templates; the
            // Index 0 template puts these values in slots 0 to 3 instead.
            profile.Buttons[10] = new ButtonMapping(10, 82, 0, "Up", 0);
            profile.Buttons[11] = new ButtonMapping(11, 81, 0, "Down", 0);
            profile.Buttons[12] = new ButtonMapping(12, 79, 0, "Right", 0);
            profile.Buttons[13] = new ButtonMapping(13, 80, 0, "Left", 0);

            return profile;
        }

        /// <summary>
        /// Index 2, whose slots copy the Index 1 template value for value as separate objects.
        /// </summary>
        private Profile CreateBushnellTemplate()
        {
            var profile = new Profile
            {
                Index = 2,
                Name = "Bushnell",
                Brand = "Bushnell Golf",
                Simulator = "Bushnell Launch Pro",
                Author = "Built-in",
                Description = "Bushnell Launch Pro shortcuts (FSX-based)",
                Color = new[] { 255, 102, 0 },
                IsFactory = true
            };

            // Bushnell Launch Pro typically uses FSX-style shortcuts
            profile.Buttons[0] = new ButtonMapping(0, 9, 0, "Fast Forward", 0);
            profile.Buttons[1] = new ButtonMapping(1, 16, 0, "Mulligan", 0);
            profile.Buttons[2] = new ButtonMapping(2, 25, 0, "Pin View", 0);
            profile.Buttons[3] = new ButtonMapping(3, 10, 0, "Green Grid", 0);
            profile.Buttons[4] = new ButtonMapping(4, 54, 0, "Aim Left", 0);
            profile.Buttons[5] = new ButtonMapping(5, 55, 0, "Aim Right", 0);
            profile.Buttons[6] = new ButtonMapping(6, 7, 0, "Drop Ball", 0);
            profile.Buttons[7] = new ButtonMapping(7, 18, 0, "Flyover", 0);
            profile.Buttons[8] = new ButtonMapping(8, 6, 0, "Camera", 0);
            profile.Buttons[9] = new ButtonMapping(9, 22, 0, "Scorecard", 0);
            profile.Buttons[10] = new ButtonMapping(10, 82, 0, "Up", 0);
            profile.Buttons[11] = new ButtonMapping(11, 81, 0, "Down", 0);
            profile.Buttons[12] = new ButtonMapping(12, 79, 0, "Right", 0);
            profile.Buttons[13] = new ButtonMapping(13, 80, 0, "Left", 0);

            return profile;
        }

        /// <summary>
        /// Index 3, which differs from the Index 1 template only in slots 0, 2, 4, 5 and 6; the
        /// other slots keep the same values, sometimes under new labels.
        /// </summary>
        private Profile CreateUneekorTemplate()
        {
            var profile = new Profile
            {
                Index = 3,
                Name = "Uneekor",
                Brand = "Uneekor",
                Simulator = "Refine / View / Ignite",
                Author = "Built-in",
                Description = "Uneekor software shortcuts",
                Color = new[] { 255, 128, 0 },
                IsFactory = true
            };

            // Based on Uneekor default shortcuts
            profile.Buttons[0] = new ButtonMapping(0, 44, 0, "Skip", 0);
            profile.Buttons[1] = new ButtonMapping(1, 16, 0, "Mulligan", 0);
            profile.Buttons[2] = new ButtonMapping(2, 23, 0, "Target", 0);
            profile.Buttons[3] = new ButtonMapping(3, 10, 0, "Putt Grid", 0);
            profile.Buttons[4] = new ButtonMapping(4, 4, 0, "Rotate Left", 0);
            profile.Buttons[5] = new ButtonMapping(5, 7, 0, "Rotate Right", 0);
            profile.Buttons[6] = new ButtonMapping(6, 21, 0, "Reset", 0);
            profile.Buttons[7] = new ButtonMapping(7, 18, 0, "Overhead", 0);
            profile.Buttons[8] = new ButtonMapping(8, 6, 0, "Camera", 0);
            profile.Buttons[9] = new ButtonMapping(9, 22, 0, "Scorecard", 0);
            profile.Buttons[10] = new ButtonMapping(10, 82, 0, "Up", 0);
            profile.Buttons[11] = new ButtonMapping(11, 81, 0, "Down", 0);
            profile.Buttons[12] = new ButtonMapping(12, 79, 0, "Right", 0);
            profile.Buttons[13] = new ButtonMapping(13, 80, 0, "Left", 0);

            return profile;
        }

        /// <summary>
        /// Index 4, which reuses the Index 3 values 4, 7 and 21 in slots 4 to 6 under different
        /// labels. Slot 1 keeps the value 16 that the Index 1 to 3 templates also use there.
        /// </summary>
        private Profile CreateProteeTemplate()
        {
            var profile = new Profile
            {
                Index = 4,
                Name = "ProTee",
                Brand = "ProTee",
                Simulator = "ProTee VX",
                Author = "Built-in",
                Description = "ProTee VX software shortcuts",
                Color = new[] { 128, 0, 128 },
                IsFactory = true
            };

            // Based on ProTee VX default shortcuts
            profile.Buttons[0] = new ButtonMapping(0, 40, 0, "Continue", 0);
            profile.Buttons[1] = new ButtonMapping(1, 16, 0, "Menu", 0);
            profile.Buttons[2] = new ButtonMapping(2, 6, 0, "Hole Data", 0);
            profile.Buttons[3] = new ButtonMapping(3, 15, 0, "Lie Grid", 0);
            profile.Buttons[4] = new ButtonMapping(4, 4, 0, "Aim Left", 0);
            profile.Buttons[5] = new ButtonMapping(5, 7, 0, "Aim Right", 0);
            profile.Buttons[6] = new ButtonMapping(6, 21, 0, "Rewind", 0);
            profile.Buttons[7] = new ButtonMapping(7, 11, 0, "Hole Flyover", 0);
            profile.Buttons[8] = new ButtonMapping(8, 25, 0, "View", 0);
            profile.Buttons[9] = new ButtonMapping(9, 12, 0, "Shot Info", 0);
            profile.Buttons[10] = new ButtonMapping(10, 82, 0, "Up", 0);
            profile.Buttons[11] = new ButtonMapping(11, 81, 0, "Down", 0);
            profile.Buttons[12] = new ButtonMapping(12, 79, 0, "Right", 0);
            profile.Buttons[13] = new ButtonMapping(13, 80, 0, "Left", 0);

            return profile;
        }

        /// <summary>
        /// Splits on every invalid file-name character, drops empty pieces and rejoins them with
        /// underscores. For example, "A/B??C" gives "A_B_C" and "a:b" gives "a_b". An empty name,
        /// or one made only of invalid characters, gives "", so the file becomes ".json".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}

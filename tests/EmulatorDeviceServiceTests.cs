/*
 * Checks the in-memory profile store of EmulatorDeviceService, which starts with four profiles and
 * index 0 active. Each test uses a fresh instance. The tests pin down the index rules for save,
 * select and delete, the DATA reply to LEARN_BUTTON together with the ResponseReceived echo, and
 * that a factory reset brings back the four defaults with the first one active.
 */
using System.Text.Json;
using GSPROController.Models;
using GSPROController.Services;

namespace GSPROController.Tests;

public class EmulatorDeviceServiceTests
{
    private readonly EmulatorDeviceService _device = new();

    [Fact]
    public async Task SaveAtCountAppendsAndPastItFails()
    {
        var profile = new Profile { Name = "Added" };

        // Index 4 equals the count of four, so this save appends. Index 6 would leave slot 5
        // empty, so that save is refused.
        Assert.True(await _device.SaveProfileAsync(4, profile));
        Assert.False(await _device.SaveProfileAsync(6, new Profile { Name = "Gap" }));

        Assert.Equal(5, (await _device.GetStatusAsync())!.ProfileCount);
        Assert.Same(profile, await _device.GetProfileAsync(4));
        Assert.Null(await _device.GetProfileAsync(5));
    }

    [Fact]
    public async Task SelectChangesTheActiveProfileOnlyWithinRange()
    {
        Assert.True(await _device.SetActiveProfileAsync(2));
        // With four profiles the valid range is 0 to 3, so index 4 is rejected.
        Assert.False(await _device.SetActiveProfileAsync(4));

        var status = await _device.GetStatusAsync();
        Assert.Equal((2, "Uneekor"), (status!.ActiveProfileIndex, status.ActiveProfileName));
    }

    [Fact]
    public async Task DeleteClampsTheActiveIndexAndKeepsTheLastProfile()
    {
        await _device.SetActiveProfileAsync(3);

        // Deleting slot 3 while it is active moves the active index down to 2, the new last slot.
        Assert.True(await _device.DeleteProfileAsync(3));
        Assert.Equal(2, (await _device.GetStatusAsync())!.ActiveProfileIndex);

        // Deleting from the front takes the count from 3 to 2 to 1. The last remaining profile
        // cannot be deleted, and the active index ends at 0.
        Assert.True(await _device.DeleteProfileAsync(0));
        Assert.True(await _device.DeleteProfileAsync(0));
        Assert.False(await _device.DeleteProfileAsync(0));
        var status = await _device.GetStatusAsync();
        Assert.Equal((1, 0, "Uneekor"), (status!.ProfileCount, status.ActiveProfileIndex, status.ActiveProfileName));
    }

    [Fact]
    public async Task LearnButtonAnswersWithTheActiveProfilesMapping()
    {
        var echoed = new List<string>();
        _device.ResponseReceived += (_, line) => echoed.Add(line);

        var reply = await _device.SendCommandAsync("LEARN_BUTTON");

        Assert.StartsWith("DATA:", reply);
        // Skips the five-character "DATA:" prefix so the rest parses as JSON.
        using var json = JsonDocument.Parse(reply![5..]);
        var button = json.RootElement.GetProperty("button").GetInt32();
        var mapping = (await _device.GetProfileAsync(0))!.Buttons[button];
        Assert.Equal(mapping.Label, json.RootElement.GetProperty("label").GetString());
        Assert.Equal(mapping.Keycode, json.RootElement.GetProperty("keycode").GetInt32());
        // ResponseReceived receives the command echo line first and the reply line second.
        Assert.Equal(new[] { "[EMU] Command: LEARN_BUTTON", reply }, echoed);
        Assert.Equal("OK:EMULATED", await _device.SendCommandAsync("PING"));
    }

    [Fact]
    public async Task FactoryResetRestoresTheDefaults()
    {
        await _device.SaveProfileAsync(0, new Profile { Name = "Mine" });
        await _device.SaveProfileAsync(4, new Profile { Name = "Extra" });
        // Activating the appended slot means the reset must also move the active index back to 0.
        await _device.SetActiveProfileAsync(4);

        Assert.True(await _device.FactoryResetAsync());

        var status = await _device.GetStatusAsync();
        Assert.Equal((4, 0, "GSPRO"), (status!.ProfileCount, status.ActiveProfileIndex, status.ActiveProfileName));
    }
}

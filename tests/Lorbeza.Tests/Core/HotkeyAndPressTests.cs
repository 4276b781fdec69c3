using Lorbeza.Core;

namespace Lorbeza.Tests.Core;

public class HotkeyAndPressTests
{
    /// <summary>
    /// The printed form puts modifiers in a fixed order (ctrl, shift, alt, windows) and must parse
    /// back to an equal spec. Letters are stored as uppercase character codes.
    /// </summary>
    [Theory]
    [InlineData("F8", 0x77, HotkeyModifiers.None, "f8")]
    [InlineData("shift+ctrl+f6", 0x75, HotkeyModifiers.Control | HotkeyModifiers.Shift, "ctrl+shift+f6")]
    [InlineData("alt + 1", '1', HotkeyModifiers.Alt, "alt+1")]
    [InlineData("win+Escape", 0x1B, HotkeyModifiers.Windows, "windows+esc")]
    [InlineData("ctrl+alt+m", 'M', HotkeyModifiers.Control | HotkeyModifiers.Alt, "ctrl+alt+m")]
    [InlineData("rctrl", 0xA3, HotkeyModifiers.None, "rctrl")]
    public void HotkeyParsesPrintsAndReadsBack(string text, int key, HotkeyModifiers modifiers, string printed)
    {
        Assert.True(HotkeySpec.TryParse(text, out var spec));
        Assert.Equal(new HotkeySpec(key, modifiers), spec);
        Assert.Equal(printed, spec!.ToString());
        Assert.True(HotkeySpec.TryParse(printed, out var back));
        Assert.Equal(spec, back);
    }

    /// <summary>
    /// Rejected: blank text, empty segments, the same modifier twice even under another name, a
    /// modifier with no key, unknown modifiers, and function keys outside f1–f24.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData(" ")]
    [InlineData("ctrl+")]
    [InlineData("ctrl++a")]
    [InlineData("ctrl+control+a")]
    [InlineData("ctrl")]
    [InlineData("hyper+a")]
    [InlineData("f25")]
    [InlineData("f0")]
    public void HotkeyRejectsMalformedText(string? text)
    {
        Assert.False(HotkeySpec.TryParse(text, out var spec));
        Assert.Null(spec);
    }

    [Fact]
    public void HotkeyKeyNamePrintsUnnamedCodesAsHex() => Assert.Equal("0x5D", HotkeySpec.KeyName(0x5D));

    [Fact]
    public void HoldThenReleaseStopsAndTranscribes()
    {
        var machine = new PressStateMachine();
        Assert.Equal(PressAction.StartRecording, machine.OnToggleDown());
        Assert.Equal(PressContext.Push, machine.Context);
        // A repeated key-down while the key is held changes nothing, so key auto-repeat cannot
        // restart or stop recording.
        Assert.Equal(PressAction.None, machine.OnToggleDown());
        Assert.Equal(PressAction.StopAndTranscribe, machine.OnToggleUp(0.3));
        Assert.Equal(PressState.Idle, machine.State);
        // A key-up after recording has stopped is ignored.
        Assert.Equal(PressAction.None, machine.OnToggleUp(1));
    }

    [Fact]
    public void TapTurnsIntoToggleThatTheNextPressStops()
    {
        var machine = new PressStateMachine();
        machine.OnToggleDown();
        // A 0.1 s press counts as a tap and leaves recording running as a toggle, while 0.3 s
        // counts as a hold. The next key-down ends a toggle, and its key-up is then ignored.
        Assert.Equal(PressAction.BecameToggle, machine.OnToggleUp(0.1));
        Assert.Equal(PressState.RecordingToggle, machine.State);
        Assert.Equal(PressAction.StopAndTranscribe, machine.OnToggleDown());
        Assert.Equal(PressAction.None, machine.OnToggleUp(0.1));
        Assert.False(machine.IsRecording);
    }

    [Fact]
    public void TapWithTapsDisabledCancelsAndHoldDisabledKeepsRecording()
    {
        var machine = new PressStateMachine();
        machine.OnToggleDown();
        // With taps disabled a short press discards the recording. With holds disabled even a 2 s
        // press becomes a toggle.
        Assert.Equal(PressAction.Cancel, machine.OnToggleUp(0.1, tapEnabled: false));
        Assert.Equal(PressState.Idle, machine.State);

        machine.OnToggleDown();
        Assert.Equal(PressAction.BecameToggle, machine.OnToggleUp(2, holdEnabled: false));
        Assert.Equal(PressContext.Toggle, machine.Context);
    }

    [Fact]
    public void EscapeCancelsTimeoutTranscribesAndBothIgnoreIdle()
    {
        var machine = new PressStateMachine();
        // Escape, timeout and Reset do nothing when idle.
        Assert.Equal(PressAction.None, machine.OnEscape());
        Assert.Equal(PressAction.None, machine.OnTimeout());
        Assert.Equal(PressAction.None, machine.Reset());

        machine.OnToggleDown();
        machine.OnToggleUp(0.1);
        Assert.Equal(PressAction.Cancel, machine.OnEscape());
        Assert.Equal(PressState.Idle, machine.State);

        machine.OnToggleDown();
        // A timeout while held keeps the audio and transcribes it, while Reset during recording
        // reports Cancel.
        Assert.Equal(PressAction.StopAndTranscribe, machine.OnTimeout());
        machine.OnToggleDown();
        Assert.Equal(PressAction.Cancel, machine.Reset());
    }
}

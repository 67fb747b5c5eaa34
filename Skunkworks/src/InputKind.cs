using System;

/// <summary>What an input sample records; its name goes into the sample's JSON as text.</summary>
public enum InputKind
{
    Focus,
    Device,
    KeyDown,
    KeyUp,
    PointerMove,
    Scroll,
    PointerDown,
    PointerUp,
    Signal,
    Text,
    Composition,
    Reset
}

/// <summary>Modifier keys held for a sample; the JSON carries the number.</summary>
[Flags]
public enum InputModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Meta = 8,
    RightAlt = 16
}

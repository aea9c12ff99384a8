/*
 * Four keyboard-based input profiles are defined, one per local player. Each profile is built
 * entirely in its constructor, which fills the inherited name, platform list, sensitivity, dead
 * zones and two mapping arrays. Button mappings feed the Action1 to Action4 controls, and analog
 * mappings drive the four directions of the left stick from keys. Player one gets the mouse
 * buttons plus Space, Enter, Return, the arrow keys and the number row, while players two to four
 * each use their own cluster of keys. No key is shared between two profiles, so any key added to
 * one profile should be checked against the other three.
 */
using InControl;
using UnityEngine;

namespace CustomProfileExample
{
    // A custom profile just subclasses InputDeviceProfile and uses it's
    // constructor to configure and return a populated profile.
    //
    public class KeyboardAndMouseProfileAS2 : CustomInputDeviceProfile
    {
        /// <summary>
        /// All configuration happens in this body and the class holds no other state, so a new
        /// instance is fully set up as soon as the constructor returns.
        /// </summary>
        public KeyboardAndMouseProfileAS2()
        {

            // Name matches the class name, so each of the four profiles reports a distinct name.
            Name = "KeyboardAndMouseProfileAS2";
            // Meta is free descriptive text, and the three keyboard-only profiles reuse this same
            // sentence.
            Meta = "A keyboard and mouse combination profile for as2.";

            // This profile only works on desktops.
            SupportedPlatforms           = new[]
            {
                "Windows",
                "Mac",
                "Linux"
            };

            // A sensitivity of 1 leaves input unscaled, and keys report only 0 or 1, so a held
            // arrow key yields a full-strength stick direction of 1.
            Sensitivity                      = 1.0f;
            // A lower dead zone of 0 and an upper one of 1 let the whole 0 to 1 range through, so
            // a key press is neither clipped to zero nor reduced below full strength.
            LowerDeadZone                    = 0.0f;
            UpperDeadZone                    = 1.0f;

            // Several sources may share one target, so Action1 is raised by the left mouse button,
            // Space, keypad Enter, Return or the 1 key, whichever is pressed.
            ButtonMappings = new[]
            {
                new InputControlMapping
                {
                    // Mouse buttons 0, 1 and 2 are the left, right and middle buttons. The handle
                    // text is only a label and the Target field decides which action fires, so the
                    // right button (handle "Action2 - Mouse") raises Action3 and the middle button
                    // raises Action2.
                    Handle       = "Action1 - Mouse",
                    Target       = InputControlType.Action1,
                    Source       = MouseButton0,
                },


                new InputControlMapping
                {
                    Handle       = "Action1 - Keyboards",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.Space ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action1 - Keyboarde",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.KeypadEnter ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action1 - Keyboardr",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.Return),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action1 - Keyboard",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.Alpha1 ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2 - Keyboard",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.Alpha2 ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action3 - Keyboard",
                    Target       = InputControlType.Action3,
                    Source       = KeyCodeButton( KeyCode.Alpha3 ),
                },

                new InputControlMapping
                {
                    Handle       = "Action4 - Keyboard",
                    Target       = InputControlType.Action4,
                    Source       = KeyCodeButton( KeyCode.Alpha4 ),
                },
                new InputControlMapping
                {
                    Handle       = "Action2 - Mouse",
                    Target       = InputControlType.Action3,
                    Source       = MouseButton1,
                },

                new InputControlMapping
                {
                    Handle       = "Middle",
                    Target       = InputControlType.Action2,
                    Source       = MouseButton2
                },
            };

            // Each entry takes a digital key and feeds one stick direction, giving 1 while the key
            // is held and 0 otherwise.
            AnalogMappings = new[]
            {
                new InputControlMapping
                {
                    // The 1 and 3 keys appear both here and in the button list, so pressing 1
                    // raises Action1 and pushes the stick left at the same time, and pressing 3
                    // raises Action3 and pushes right; the 2 key entry targets
                    // InputControlType.None.
                    Handle       = "Move X Left",
                    Target       = InputControlType.LeftStickLeft,
                    Source       = KeyCodeButton( KeyCode.LeftArrow ),
                },

                new InputControlMapping
                {
                    Handle       = "Move X Right",
                    Target       = InputControlType.LeftStickRight,
                    Source       = KeyCodeButton( KeyCode.RightArrow ),
                },

                new InputControlMapping
                {
                    Handle       = "Move Y Up",
                    Target       = InputControlType.LeftStickUp,
                    Source       = KeyCodeButton( KeyCode.UpArrow ),
                },

                new InputControlMapping
                {
                    Handle       = "Move Y Down",
                    Target       = InputControlType.LeftStickDown,
                    Source       = KeyCodeButton( KeyCode.DownArrow ),
                },

                new InputControlMapping
                {
                    Handle       = "Move X Left",
                    Target       = InputControlType.LeftStickLeft,
                    Source       = KeyCodeButton( KeyCode.Alpha1 ),
                },

                new InputControlMapping
                {
                    Handle       = "Move X Middle",
                    Target       = InputControlType.None,
                    Source       = KeyCodeButton( KeyCode.Alpha2 ),
                },

                new InputControlMapping
                {
                    Handle       = "Move X Right",
                    Target       = InputControlType.LeftStickRight,
                    Source       = KeyCodeButton( KeyCode.Alpha3 ),
                },
            };


        }
    }
}


namespace CustomProfileExample
{
    // A custom profile just subclasses InputDeviceProfile and uses it's
    // constructor to configure and return a populated profile.
    //
    public class KeyboardProfileAS2_player2 : CustomInputDeviceProfile
    {
        /// <summary>
        /// Player two is keyboard only: no mouse sources appear, and none of the keys used here
        /// appear in the other three profiles.
        /// </summary>
        public KeyboardProfileAS2_player2()
        {

            // The naming follows player one, with a player suffix on the class name.
            Name = "KeyboardProfileAS2_player2";
            Meta = "A keyboard and mouse combination profile for as2.";

            // This profile only works on desktops.
            SupportedPlatforms           = new[]
            {
                "Windows",
                "Mac",
                "Linux"
            };

            // These are the same unscaled, full-range settings as player one, so each held key
            // reports a stick value of exactly 1.
            Sensitivity                      = 1.0f;
            LowerDeadZone                    = 0.0f;
            UpperDeadZone                    = 1.0f;

            // Two keys raise each action, F or C for Action1 and G or V for Action2. Each array
            // entry is its own mapping, so the repeated handle text does not merge them.
            ButtonMappings = new[]
            {
                new InputControlMapping
                {
                    Handle       = "Action1",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.F ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.G ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action1",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.C ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.V ),
                },
            };

            // Up and down use one key each (W and S), while left and right accept two keys each.
            AnalogMappings = new[]
            {
                new InputControlMapping
                {
                    // Passing two key codes gives one source that is active while either key is
                    // held, so X or D push right and Z or A push left.
                    Handle       = "Move X Right",
                    Target       = InputControlType.LeftStickRight,
                    Source       = KeyCodeButton( KeyCode.X, KeyCode.D ),
                },
                new InputControlMapping
                {
                    Handle       = "Move X Left",
                    Target       = InputControlType.LeftStickLeft,
                    Source       = KeyCodeButton(KeyCode.Z,KeyCode.A ),
                },
                
                new InputControlMapping
                {
                    Handle       = "Move Y Up",
                    Target       = InputControlType.LeftStickUp,
                    Source       = KeyCodeButton( KeyCode.W ),
                },

                new InputControlMapping
                {
                    Handle       = "Move Y Down",
                    Target       = InputControlType.LeftStickDown,
                    Source       = KeyCodeButton( KeyCode.S ),
                },
            };


        }
    }
}

namespace CustomProfileExample
{
    
    // A custom profile just subclasses InputDeviceProfile and uses it's
    // constructor to configure and return a populated profile.
    //
    public class KeyboardProfileAS2_player3 : CustomInputDeviceProfile
    {
        /// <summary>
        /// Player three uses a small cluster of letter and punctuation keys, with a single key per
        /// action and per direction.
        /// </summary>
        public KeyboardProfileAS2_player3()
        {

            Name = "KeyboardProfileAS2_player3";
            Meta = "A keyboard and mouse combination profile for as2.";

            // This profile only works on desktops.
            SupportedPlatforms           = new[]
            {
                "Windows",
                "Mac",
                "Linux"
            };

            Sensitivity                      = 1.0f;
            LowerDeadZone                    = 0.0f;
            UpperDeadZone                    = 1.0f;

            // Only Action1 (J) and Action2 (K) are mapped by this profile; Action3 and Action4
            // have no source here.
            ButtonMappings = new[]
            {
                new InputControlMapping
                {
                    Handle       = "Action1",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.J ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.K ),
                },
            };

            AnalogMappings = new[]
            {
                new InputControlMapping
                {
                    // Period and Comma give right and left, and N and M give up and down; unlike
                    // players two and four, each direction has only one key.
                    Handle       = "Move X Right",
                    Target       = InputControlType.LeftStickRight,
                    Source       = KeyCodeButton( KeyCode.Period),
                },
                new InputControlMapping
                {
                    Handle       = "Move X Left",
                    Target       = InputControlType.LeftStickLeft,
                    Source       = KeyCodeButton(KeyCode.Comma),
                },
                
                new InputControlMapping
                {
                    Handle       = "Move Y Up",
                    Target       = InputControlType.LeftStickUp,
                    Source       = KeyCodeButton( KeyCode.N ),
                },

                new InputControlMapping
                {
                    Handle       = "Move Y Down",
                    Target       = InputControlType.LeftStickDown,
                    Source       = KeyCodeButton( KeyCode.M ),
                },
            };


        }
    }
}

namespace CustomProfileExample
{
    
    // A custom profile just subclasses InputDeviceProfile and uses it's
    // constructor to configure and return a populated profile.
    //
    public class KeyboardProfileAS2_player4 : CustomInputDeviceProfile
    {
        /// <summary>
        /// Player four pairs every input with one keypad key and one key from the main block, so
        /// either area can be used for the same control.
        /// </summary>
        public KeyboardProfileAS2_player4()
        {

            Name = "KeyboardProfileAS2_player4";
            Meta = "A keyboard and mouse combination profile for as2.";

            // This profile only works on desktops.
            SupportedPlatforms           = new[]
            {
                "Windows",
                "Mac",
                "Linux"
            };

            Sensitivity                      = 1.0f;
            LowerDeadZone                    = 0.0f;
            UpperDeadZone                    = 1.0f;

            // Keypad2 or O raise Action1, and Keypad3 or P raise Action2.
            ButtonMappings = new[]
            {
                new InputControlMapping
                {
                    Handle       = "Action1",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.Keypad2 ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.Keypad3 ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action1",
                    Target       = InputControlType.Action1,
                    Source       = KeyCodeButton( KeyCode.O ),
                },

                
                new InputControlMapping
                {
                    Handle       = "Action2",
                    Target       = InputControlType.Action2,
                    Source       = KeyCodeButton( KeyCode.P ),
                },
            };

            AnalogMappings = new[]
            {
                new InputControlMapping
                {
                    // Each direction lists a keypad key and a main-block key in one source: right
                    // is Keypad6 or right bracket, left is left bracket or Keypad4, up is Keypad8
                    // or slash, and down is quote or Keypad5. Either key of a pair activates the
                    // direction regardless of the order the codes are listed in.
                    Handle       = "Move X Right",
                    Target       = InputControlType.LeftStickRight,
                    Source       = KeyCodeButton( KeyCode.Keypad6, KeyCode.RightBracket ),
                },
                new InputControlMapping
                {
                    Handle       = "Move X Left",
                    Target       = InputControlType.LeftStickLeft,
                    Source       = KeyCodeButton(KeyCode.LeftBracket,KeyCode.Keypad4 ),
                },
                
                new InputControlMapping
                {
                    Handle       = "Move Y Up",
                    Target       = InputControlType.LeftStickUp,
                    Source       = KeyCodeButton( KeyCode.Keypad8,KeyCode.Slash ),
                },

                new InputControlMapping
                {
                    Handle       = "Move Y Down",
                    Target       = InputControlType.LeftStickDown,
                    Source       = KeyCodeButton( KeyCode.Quote,KeyCode.Keypad5 ),
                },
            };


        }
    }
}

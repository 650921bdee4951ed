/*
 * Tracks edge-aware state for every keyboard key and mouse button, so callers can tell a fresh
 * press or release from a held one. UpdateStates polls SDL once per call and moves each slot
 * through four states. The query methods only read the arrays, so their answers change only after
 * the next UpdateStates. Push and Pop save and restore snapshots of both arrays on stacks and must
 * be called in pairs.
 */
using System;
using System.Collections.Generic;
using SdlDotNet;
using System.Collections;

namespace Physics
{
    static class InputMonitor
    {
        /// <summary>
        /// One slot per key code, indexed by casting the Key to int. Button slots likewise use the
        /// MouseButton value.
        /// </summary>
        static State[] KeyStates = new State[323];
        static State[] ButtonStates = new State[5];
        static Stack<State[]> KeyStack = new Stack<State[]>();
        static Stack<State[]> ButtonStack = new Stack<State[]>();
        public static void UpdateStates()
        {
            for (int i = 0; i < KeyStates.Length; i++)
            {
                State prevState = KeyStates[i];
                // A press after a release gives wasPressed for this one update, and a press that
                // continues gives isPressed. A key held over three updates reads wasPressed,
                // isPressed, isPressed; on release it reads wasReleased, then isReleased.
                if (Keyboard.IsKeyPressed((Key)i))
                {
                    if (prevState.Equals(State.isReleased) || prevState.Equals(State.wasReleased))
                        KeyStates[i] = State.wasPressed;
                    else
                        KeyStates[i] = State.isPressed;
                }
                else
                {
                    if (prevState.Equals(State.isPressed) || prevState.Equals(State.wasPressed))
                        KeyStates[i] = State.wasReleased;
                    else
                        KeyStates[i] = State.isReleased;
                }
            }

            for (int i = 0; i < ButtonStates.Length; i++)
            {
                State prevState = ButtonStates[i];
                if (Mouse.IsButtonPressed((MouseButton)i))
                {
                    if (prevState.Equals(State.isReleased) || prevState.Equals(State.wasReleased))
                        ButtonStates[i] = State.wasPressed;
                    else
                        ButtonStates[i] = State.isPressed;
                }
                else
                {
                    if (prevState.Equals(State.isPressed) || prevState.Equals(State.wasPressed))
                        ButtonStates[i] = State.wasReleased;
                    else
                        ButtonStates[i] = State.isReleased;
                }
            }
        }
        public static void Push()
        {
            // Clones are pushed so that later UpdateStates calls, which write into the current
            // arrays, leave the saved snapshot unchanged.
            KeyStack.Push((State[])KeyStates.Clone());
            ButtonStack.Push((State[])ButtonStates.Clone());
        }
        public static void Pop()
        {
            // The popped arrays become the live state. Pop with nothing pushed throws, because
            // Stack.Pop does on an empty stack.
            KeyStates = KeyStack.Pop();
            ButtonStates = ButtonStack.Pop();
        }
        public static bool wasPressed(Key key)
        {
            State s = KeyStates[(int)key];
            return s.Equals(State.wasPressed);
        }
        public static bool isPressed(Key key)
        {
            State s = KeyStates[(int)key];
            // The first frame of a press also counts as held, so callers that check isPressed
            // react on that frame too.
            return s.Equals(State.isPressed) || s.Equals(State.wasPressed);
        }
        public static bool wasReleased(Key key)
        {
            State s = KeyStates[(int)key];
            return s.Equals(State.wasReleased);
        }
        public static bool isReleased(Key key)
        {
            State s = KeyStates[(int)key];
            return s.Equals(State.isReleased) || s.Equals(State.wasReleased);
        }

        public static bool wasPressed(MouseButton button)
        {
            State s = ButtonStates[(int)button];
            return s.Equals(State.wasPressed);
        }
        public static bool isPressed(MouseButton button)
        {
            State s = ButtonStates[(int)button];
            return s.Equals(State.isPressed) || s.Equals(State.wasPressed);
        }
        public static bool wasReleased(MouseButton button)
        {
            State s = ButtonStates[(int)button];
            return s.Equals(State.wasReleased);
        }
        public static bool isReleased(MouseButton button)
        {
            State s = ButtonStates[(int)button];
            return s.Equals(State.isReleased) || s.Equals(State.wasReleased);
        }

    }
}

/*
 * Turns a binding string such as "LCtrl+A" into a set of keys and mouse buttons, then reports
 * whether that whole combination is held, was just pressed, was just released or is fully
 * released. SetTo splits the string on '+', trims each token and looks it up in two static tables
 * that are built on first use; tokens found in neither table are dropped without error. The
 * constructors seed a single key or button and never touch the tables. Every check counts
 * per-member results from InputMonitor and compares the count with the number of members, so all
 * members must meet the condition.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using SdlDotNet;

namespace Physics.Config {
	class InputSet {
		private List<Key> keyList;
		private List<MouseButton> butList;

		// Constructor

		public InputSet(Key key) {
			keyList = new List<Key>();
			butList = new List<MouseButton>();
			keyList.Add(key);
		}
		public InputSet(MouseButton mouseButton) {
			keyList = new List<Key>();
			butList = new List<MouseButton>();
			butList.Add(mouseButton);
		}

		// Input sets

		public void SetTo(String txt) {
			// Both tables are static and guarded by a null check, so only the first SetTo call
			// builds them and later calls return at once.
			CreateStringToKeyMap();
			CreateStringToButMap();
			// New lists replace the old ones, so SetTo overwrites the previous binding, including
			// one given to a constructor, rather than adding to it.
			keyList = new List<Key>();
			butList = new List<MouseButton>();

			// With "LCtrl + a" the split gives "LCtrl " and " a", which Trim cleans. An empty
			// string yields one empty token that matches nothing, leaving both lists empty.
			Regex R = new Regex("\\+");
			String[] strings = R.Split(txt);
			foreach(String str in strings) {
				String s = str.Trim();
				// Duplicates are kept, so "A+A" adds Key.A twice and raises the required count to
				// 2. Both entries see the same state, so the checks still agree.
				if (keyMap.ContainsKey(s))
					keyList.Add((Key)keyMap[s]);
				if (butMap.ContainsKey(s))
					butList.Add((MouseButton)butMap[s]);
			}
		}

		// Input checks

		public bool wasPressed() {
			// Result is true only when the held count equals the member count and at least one
			// member reports wasPressed. For LCtrl held and A just pressed, 2 == 2 and 1 > 0 gives
			// true; with an empty set it is always false.
			int numRequired = keyList.Count + butList.Count;
			int numPressed = 0;
			int numJustPressed = 0;
			foreach(Key key in keyList) {
				if (InputMonitor.isPressed(key))
					numPressed++;
				if (InputMonitor.wasPressed(key))
					numJustPressed++;
			}
			foreach(MouseButton button in butList) {
				if (InputMonitor.isPressed(button))
					numPressed++;
				if (InputMonitor.wasPressed(button))
					numJustPressed++;
			}
			return numPressed == numRequired && numJustPressed > 0;
		}
		/// <summary>
		/// An empty set gives 0 == 0, so this returns true.
		/// </summary>
		public bool isPressed() {
			int numRequired = keyList.Count + butList.Count;
			int numPressed = 0;
			foreach (Key key in keyList){
				if (InputMonitor.isPressed(key))
					numPressed++;
			}
			foreach(MouseButton button in butList) {
				if (InputMonitor.isPressed(button))
					numPressed++;
			}
			return numPressed == numRequired;
		}
		public bool wasReleased() {
			int numRequired = keyList.Count + butList.Count;
			int numPressed = 0;
			int numJustReleased = 0;
			foreach (Key key in keyList) {
				if (InputMonitor.isPressed(key))
					numPressed++;
				if (InputMonitor.wasReleased(key))
					numJustReleased++;
			}
			foreach(MouseButton button in butList) {
				if (InputMonitor.isPressed(button))
					numPressed++;
				if (InputMonitor.wasReleased(button))
					numJustReleased++;
			}
			// Each member must be either still held or just released, with at least one just
			// released. For LCtrl still held and A just released, 1 + 1 == 2 and 1 > 0 gives true.
			return numPressed + numJustReleased == numRequired && numJustReleased > 0;
		}
		public bool isReleased() {
			int numRequired = keyList.Count + butList.Count;
			int numReleased = 0;
			foreach (Key key in keyList) {
				if (InputMonitor.isReleased(key))
					numReleased++;
			}
			foreach(MouseButton button in butList) {
				if (InputMonitor.isReleased(button))
					numReleased++;
			}
			// An empty set returns true here as well.
			return numReleased == numRequired;
		}

		// Input to strings

		private static void CreateStringToKeyMap() {
			if (keyMap != null)
				return;
			keyMap = new System.Collections.Hashtable(100);
			// Hashtable.Add throws on a key that is already present, so every alias added to these
			// tables must be unique or the first SetTo fails.
			keyMap.Add("LCtrl", Key.LeftControl);
			keyMap.Add("LeftControl", Key.LeftControl);
			keyMap.Add("LAlt", Key.LeftAlt);
			keyMap.Add("LeftAlt", Key.LeftAlt);
			keyMap.Add("LShift", Key.LeftShift);
			keyMap.Add("LeftShift", Key.LeftShift);
			keyMap.Add("LWin", Key.LeftWindows);
			keyMap.Add("LeftWindows", Key.LeftWindows);
			keyMap.Add("RCtrl", Key.RightControl);
			keyMap.Add("RightControl", Key.RightControl);
			keyMap.Add("RAlt", Key.RightAlt);
			keyMap.Add("RightAlt", Key.RightAlt);
			keyMap.Add("RShift", Key.RightShift);
			keyMap.Add("RightShift", Key.RightShift);
			keyMap.Add("RWin", Key.RightWindows);
			keyMap.Add("RightWindows", Key.RightWindows);

			keyMap.Add("Esc", Key.Escape);
			keyMap.Add("Escape", Key.Escape);
			keyMap.Add("Return", Key.Return);
			keyMap.Add("Enter", Key.Return);
			keyMap.Add("Insert", Key.Insert);
			keyMap.Add("Home", Key.Home);
			keyMap.Add("Delete", Key.Delete);
			keyMap.Add("End", Key.End);
			keyMap.Add("PageUp", Key.PageUp);
			keyMap.Add("PageDown", Key.PageDown);

			keyMap.Add("Minus", Key.Minus);
			keyMap.Add("Equal", Key.Equals);
			keyMap.Add("Equals", Key.Equals);
			keyMap.Add("LeftBracket", Key.LeftBracket);
			keyMap.Add("LBracket", Key.LeftBracket);
			keyMap.Add("RightBracket", Key.RightBracket);
			keyMap.Add("RBracket", Key.RightBracket);
			keyMap.Add("Backslash", Key.Backslash);
			keyMap.Add("Slash", Key.Slash);
			keyMap.Add("Semicolon", Key.Semicolon);
			keyMap.Add("Semi", Key.Semicolon);
			keyMap.Add("Quote", Key.Quote);
			keyMap.Add("Comma", Key.Comma);
			keyMap.Add("Period", Key.Period);
			keyMap.Add("Space", Key.Space);
			keyMap.Add("BSpace", Key.Backspace);
			keyMap.Add("Backspace", Key.Backspace);
			keyMap.Add("BackSpace", Key.Backspace);
			keyMap.Add("RightMeta", Key.RightMeta);
			keyMap.Add("RMeta", Key.RightMeta);
			keyMap.Add("Tab", Key.Tab);
			keyMap.Add("BackQuote", Key.BackQuote);
			keyMap.Add("BQuote", Key.BackQuote);
			keyMap.Add("CapsLock", Key.CapsLock);
			keyMap.Add("Caps", Key.CapsLock);
			keyMap.Add("UpArrow", Key.UpArrow);
			keyMap.Add("DownArrow", Key.DownArrow);
			keyMap.Add("LeftArrow", Key.LeftArrow);
			keyMap.Add("RightArrow", Key.RightArrow);

			// Each code from Key.A to Key.Z is cast to a char to make its name, and the same code
			// minus 32 makes a second name for the same key. With SDL's lowercase-ASCII letter
			// codes, this gives both "a" and "A".
			for (int i = (int)Key.A; i <= (int)Key.Z; i++) {
				keyMap.Add(""+(char)i, (Key)i);
				keyMap.Add(""+(char)(i-32), (Key)i);
			}
			// Digit keys are named by casting their codes to chars, so "0" through "9" with SDL's
			// codes.
			for (int i = (int)Key.Zero; i <= (int)Key.Nine; i++) {
				keyMap.Add(""+(char)i, (Key)i);
			}
			int fBase = (int)Key.F1;
			for(int i = fBase; i <= (int)Key.F15; i++) {
				// The name is the offset from F1 plus one, so Key.F1 gives "F1" and "f1". This
				// relies on F1 through F15 being consecutive codes.
				keyMap.Add("F"+(i-fBase+1), (Key)i);
				keyMap.Add("f"+(i-fBase+1), (Key)i);
			}
		}

		private static void CreateStringToButMap() {
			if (butMap != null)
				return;
			butMap = new System.Collections.Hashtable(10);
			butMap.Add("MousePri", MouseButton.PrimaryButton);
			butMap.Add("MousePrimary", MouseButton.PrimaryButton);
			butMap.Add("MouseSec", MouseButton.SecondaryButton);
			butMap.Add("MouseSecondary", MouseButton.SecondaryButton);
			butMap.Add("MouseMid", MouseButton.MiddleButton);
			butMap.Add("MouseMiddle", MouseButton.MiddleButton);
			butMap.Add("MouseWheelUp", MouseButton.WheelUp);
			butMap.Add("MouseWheelDown", MouseButton.WheelDown);
		}

		// Variables

		private static System.Collections.Hashtable keyMap;
		private static System.Collections.Hashtable butMap;
	}
}

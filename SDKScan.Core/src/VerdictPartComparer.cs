/*
 * Validates single parts of a detection name with hand-written character scans over ASCII ranges
 * taken from short constant strings; VerdictStructure calls CheckPrefix, CheckBehavior and
 * CheckModification on the parts it splits off. CheckPrefix and CheckBehavior share the two-state
 * PrefStates machine: Start demands the first character of a word, while Word accepts the rest and
 * moves back to Start at a separator. None of the three checks for null, so a null argument
 * throws.
 */
using System.Runtime.CompilerServices;

namespace SDKScan.Core
{
	/// <summary>
	/// Provides comparer for all verdict' elements in given syntax:
	/// [PREFIX:]BEHAVIOR.PLATFORM[.FAMILY[.VARIANT[.INF_SUFFIX[.INF_DETAILS]]]]
	/// </summary>
	public static class VerdictPartComparer
	{
		/// <summary>
		/// Start means the next character begins a word, so separators are rejected there; Word
		/// means a word is in progress.
		/// </summary>
		private enum PrefStates
		{
			Start,
			Word
		}

		/// <summary>
		/// Letter words separated by '-' or ':', ending with a colon
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool CheckPrefix(string pref)
		{
			// Indexed as A, Z, a, z: Slices[0]..Slices[1] is the upper-case range and
			// Slices[2]..Slices[3] the lower-case one.
			const string Slices = "AZaz";

			int i, n = pref.Length;
			if (n == 0)
				return false;

			PrefStates state = PrefStates.Start;
			for (i = 0; i < n; i++)
			{
				char sym = pref[i];
				switch (state)
				{
					case PrefStates.Start:
						if (!(sym <= Slices[1] && sym >= Slices[0]))
						{
							if (!(sym <= Slices[3] && sym >= Slices[2]))
								return false;
						}
						state = PrefStates.Word;
						break;
					case PrefStates.Word:
						if (sym <= Slices[1] && sym >= Slices[0])
						{
							// nothing to do
						}
						else
						{
							switch (sym)
							{
								case '-':
								case ':':
									// A colon also counts as a separator, so it may appear
									// mid-prefix; in "HEUR:Trojan:" both colons reset to Start,
									// and each following word starts with a letter.
									state = PrefStates.Start;
									break;
								default:
									if (!(sym <= Slices[3] && sym >= Slices[2]))
										return false;
									break;
							}
						}
						break;
				}
			}

			// Every character has passed the scan, so only the ending decides: "HEUR:" is accepted
			// and "HEUR" is not, while "A--:" already failed at its second hyphen.
			return pref[n - 1] == ':';
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool CheckBehavior(string beh)
		{
			// White is indexed as a, z, A, Z. Start accepts letters, digits and underscore, and
			// rejects the characters between Z and a other than underscore, as well as anything
			// above z.
			const string White = "azAZ", Digit = "09", Underline = "_";

			int i, n = beh.Length;
			if (n == 0)
				return false;
			PrefStates state = PrefStates.Start;
			for (i = 0; i < n; i++)
			{
				char sym = beh[i];
				switch (state)
				{
					case PrefStates.Start:
                        if (sym >= White[0])
                        {
                            if (sym > White[1])
                                return false;
                        }
                        else
                        {
                            if (sym < White[2])
                            {
                                if (sym < Digit[0] || sym > Digit[1])
                                    return false;
                            }
                            else
                            {
                                if (sym > White[3])
                                {
                                    if (sym != Underline[0])
                                        return false;
                                }
                            }
                        }
						state = PrefStates.Word;
						break;
					case PrefStates.Word:
                        if (sym >= White[0])
                        {
                            if (sym > White[1])
                                return false;
                        }
                        else
                        {
                            if (sym < White[2])
                            {
                                // Only Word mode accepts a hyphen, so a leading hyphen or two
                                // hyphens in a row fail at the next Start check, as in
                                // "Trojan--X".
                                if (sym == '-')
                                    state = PrefStates.Start;
                                else
                                {
                                    if (sym < Digit[0] || sym > Digit[1])
                                        return false;
                                }
                            }
                            else
                            {
                                if (sym > White[3])
                                {
                                    if (sym != Underline[0])
                                        return false;
                                }
                            }
                        }
						break;
				}
			}
			// Rejects a trailing hyphen: "Trojan-Downloader" passes, but "Trojan-" does not.
			return beh[n - 1] != '-';
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool CheckModification(string mod)
		{
			const string White = "azAZ", Digit = "09";
			int i, n = mod.Length;
			// Only one to six characters are accepted.
			if (n == 0 || n > 6)
				return false;

			// The first character picks the alphabet. Below A means all digits ("123" passes,
			// "12a" fails); otherwise all letters are required ("abc" passes, "ab1" fails). A
			// first character such as '[' takes the letter branch and fails there.
			if (mod[0] < White[2])
			{
				for (i = 0; i < n; i++)
				{
					char sym = mod[i];
					if (sym < Digit[0] || sym > Digit[1])
						return false;
				}
			}
			else
			{
				for (i = 0; i < n; i++)
				{
					char sym = mod[i];
					if (sym < White[2] || sym > White[3])
					{
						if (sym < White[0] || sym > White[1])
							return false;
					}
				}
			}
			return true;
		}
	}
}

/*
 * Builds random passwords from a chosen mix of lower case, upper case, digit and symbol sets,
 * configured either by constructor arguments or by a PasswordCriteria object. CreatePassword first
 * joins the allowed sets and may remove look-alike characters. It then draws each character with
 * the cryptographic RandomNumberGenerator and rejects any draw that repeats the previous
 * character. When dashes are on, it finally splits the result into dash-separated groups of four.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    internal class PasswordGenerator
    {
        private const string LowerCases = "abcdefghijklmnopqrstuvwxyz";
        private const string UpperCases = "ABCDEFGHJKLMNOPQRSTUVWXYZ";
        private const string Numbers = "1234567890";
        private const string Symbols = "!@#$%^&*()";

        private int Length = 16;
        private bool UseLowerCase = true;
        private bool UseUpperCase = true;
        private bool UseSimilarCharacters;
        private bool UseSymbols = true;
        private bool UseNumbers = true;
        private bool UseDashes = true;

        /// <summary>
        /// Sets only the length, look-alike and dash choices; all four character sets stay on.
        /// </summary>
        public PasswordGenerator(int length = 16, bool useSimilarCharacters = false, bool useDashes = true)
        {
            this.Length = length;
            this.UseSimilarCharacters = useSimilarCharacters;
            this.UseDashes = useDashes;
        }

        public PasswordGenerator(RESTData.PasswordCriteria passwordCriteria)
		{
            // With null criteria the field defaults stay: 16 characters, all four sets, dashes on
            // and look-alike characters removed.
            if (passwordCriteria != null)
			{
                Length = passwordCriteria.Length;
                UseSimilarCharacters = passwordCriteria.IncludeSimilarCharacters;
                UseLowerCase = passwordCriteria.IncludeLowerCase;
                UseUpperCase = passwordCriteria.IncludeUpperCase;
                UseNumbers = passwordCriteria.IncludeNumbers;
                UseSymbols = passwordCriteria.IncludeSymbols;
                UseDashes = passwordCriteria.IncludeDashes;
			}
		}

        public string CreatePassword()
        {
            string allowedChars = "";
            if (UseLowerCase) allowedChars += LowerCases;
            if (UseUpperCase) allowedChars += UpperCases;
            if (UseNumbers) allowedChars += Numbers;
            if (UseSymbols) allowedChars += Symbols;

            //fail safe lets do this
            if (allowedChars.Length < 5)
            {
                // Each set has at least 10 characters, so this branch runs only when no set is
                // chosen, and all four sets are then used.
                allowedChars = LowerCases + UpperCases + Numbers + Symbols;
            }

            if (!UseSimilarCharacters)
            {
                allowedChars = allowedChars.Replace("I", "");
                allowedChars = allowedChars.Replace("l", "");
                allowedChars = allowedChars.Replace("1", "");
                allowedChars = allowedChars.Replace("O", "");
                allowedChars = allowedChars.Replace("0", "");
            }

            StringBuilder res = new StringBuilder();
            // Starts as a space, which is in none of the sets, so the first draw is always
            // accepted.
            char last = ' ';
            int length = Length;
            // The requested length is clamped to the range 8 to 256, so a Length of 0 gives 8
            // characters and a Length of 1000 gives 256.
            if (length < 8) length = 8;
            if (length > 256) length = 256;
            // A rejected draw leaves length unchanged, so the loop runs until enough characters
            // are accepted. Neighbouring characters are never equal, so "aa" cannot appear.
            while (0 < length)
            {
                //keep generating random letters until we get one that we like
                char c = allowedChars[RandomNumberGenerator.GetInt32(allowedChars.Length)];
                //only include the character if it does not match the last


                if (last != c)
                {
                    res.Append(c); //if it matches the last, skip it
                    last = c; //reset last to the current
                    length--; //decrement
                }
            }
            if (UseDashes == false)
            {
                return res.ToString();
            }
            else
            {
                StringBuilder grouped = new StringBuilder();
                while (res.Length > 0)
                {
                    // Takes four characters while more than three remain, otherwise takes the
                    // rest. For example, 10 characters become groups of 4, 4 and 2, as
                    // "abcd-efgh-ij", and the dashes add to the returned length.
                    int groupLength = res.Length > 3 ? 4 : res.Length;
                    grouped.Append(res.ToString().Substring(0, groupLength));
                    res.Remove(0, groupLength);
                    if (res.Length > 0)
                        grouped.Append("-");
                }
                return grouped.ToString();
            }
        }
    }
}

using System;
using System.Linq;
using System.Net.Mail;

namespace FennoRa
{
	/// <summary>
	/// How the picture reaches the guest: to a phone number or an address, arriving on the
	/// guest's own networks later.
	/// </summary>
	public static class Contact
	{
		public const string Email    = "Email";
		public const string WhatsApp = "WhatsApp";
		public const string Text     = "Text";
		public static readonly string[] Channels = { Email, WhatsApp, Text };

		/// <summary>
		/// Checks what a guest typed before the booth accepts it, and explains what's wrong in
		/// plain words. Returns null when it's usable; otherwise a message to show next to the
		/// field. Email gets a check that it is actually an address, not just that it "contains
		/// an @ and a dot". UK numbers are held to the UK mobile plan, not to whatever
		/// happens to parse.
		/// <paramref name="normalized"/> is what to store and send — an email address with its
		/// domain in lower case, a phone number in international form.
		/// </summary>
		public static string? Check(string channel, string? input, string? countryCode,
			out string normalized, out string? suggestion)
		{
			suggestion = null;
			// Any channel other than Email is checked as a phone number.
			normalized = (input ?? "").Trim();
			return channel == Email ? CheckEmail(ref normalized, out suggestion) : CheckPhone(ref normalized, countryCode);
		}

		public static bool IsValid(string channel, string? input, string? countryCode)
			=> Check(channel, input, countryCode, out _, out _) == null;

		/// <summary>
		/// The email domains most likely to be what someone meant when it's one letter off — the
		/// only ones worth saying "did you mean?" about. A domain we don't recognise but that isn't
		/// close to one of these is simply accepted: custom domains and company addresses must work.
		/// </summary>
		static readonly string[] KnownDomains =
		{
			"gmail.com", "googlemail.com", "hotmail.com", "hotmail.co.uk", "outlook.com", "live.com",
			"live.co.uk", "msn.com", "yahoo.com", "yahoo.co.uk", "icloud.com", "me.com", "aol.com",
			"btinternet.com", "sky.com", "virginmedia.com", "talktalk.net", "protonmail.com",
			"proton.me", "ntlworld.com"
		};

		static string? CheckEmail(ref string s, out string? suggestion)
		{
			suggestion = null;
			if (s == "") return "Enter an email address.";
			if (s.Any(char.IsWhiteSpace)) return "Email addresses can't contain spaces.";

			int at = s.IndexOf('@');
			// Rejects a missing @, an @ in first place, and more than one @.
			if (at <= 0 || at != s.LastIndexOf('@')) return "An email address needs one @, e.g. name@example.com.";

			string local = s.Substring(0, at);
			string domain = s.Substring(at + 1).ToLowerInvariant();
			// Only the domain is lowered. The local part keeps its case, since some servers treat
			// it as case-sensitive.
			s = local + "@" + domain;

			if (domain == "" || !domain.Contains('.')) return "The part after @ looks incomplete, e.g. gmail.com.";
			if (domain.StartsWith('.') || domain.EndsWith('.') || domain.Contains("..")
				|| local.StartsWith('.') || local.EndsWith('.') || local.Contains(".."))
				return "Check the dots in the address.";
			string tld = domain.Substring(domain.LastIndexOf('.') + 1);
			if (tld.Length < 2 || !tld.All(char.IsAsciiLetter)) return "The ending (like .com or .co.uk) doesn't look right.";

			// MailAddress settles the fussier rules — allowed characters, no consecutive dots.
			if (!MailAddress.TryCreate(s, out MailAddress? parsed) || parsed.Address != s)
				return "That doesn't look like an email address.";

			if (Array.IndexOf(KnownDomains, domain) < 0)
			{
				// Suggests only domains one or two edits away, taking the closest. On a tie, the
				// earlier entry in KnownDomains wins. A suggestion never blocks acceptance.
				string? close = KnownDomains.Select(d => (Domain: d, Gap: Distance(d, domain)))
					.Where(x => x.Gap > 0 && x.Gap <= 2).OrderBy(x => x.Gap).Select(x => x.Domain).FirstOrDefault();
				if (close != null) suggestion = local + "@" + close;
			}
			return null;
		}

		static string? CheckPhone(ref string s, string? countryCode)
		{
			if (s == "") return "Enter a mobile number.";
			// Spaces, brackets, + and - are allowed as separators and are dropped when the number
			// is converted.
			if (s.Any(c => !char.IsDigit(c) && c is not ' ' and not '(' and not ')' and not '+' and not '-'))
				return "A phone number can only contain digits.";

			string? e164 = ToInternational(s, countryCode);
			if (e164 == null) return "That doesn't look like a mobile number. Include the area code, e.g. 07700 900123.";

			// For UK numbers, hold it to the plan — a landline or a short number isn't
			// a mobile, and texts and WhatsApp won't go to one. Other countries get the general
			// rule above, since we don't write numbering plans for them.
			if (e164.StartsWith("44"))
			{
				// 12 digits in the form 44 7XXX XXXXXX. Example: 07700 900123 becomes
				// 447700900123.
				if (e164.Length != 12 || e164[2] != '7')
					return "UK mobile numbers start 07 and have 11 digits, e.g. 07700 900123.";
			}

			// The stored form is digits only, with no +; Display adds the + back.
			s = e164;
			return null;
		}

		/// <summary>
		/// Turns what the guest typed into the international form the gateways expect. Handles the
		/// usual ways people write the same number: "+44 7700 900123", "07700 900123",
		/// "0044 7700 900123", and bare digits. Returns null when it can't be a number.
		///
		/// <paramref name="countryCode"/> is the dialling code the booth was set up for: a number
		/// starting with 0 means "the normal way people write a number in this country", so a
		/// UK booth reads 07700 900123 as +44 and a French one would read 06 12 34 56 78 as
		/// +33.
		/// </summary>
		public static string? ToInternational(string typed, string? countryCode)
		{
			typed = typed.Trim();
			string digits = new(typed.Where(char.IsDigit).ToArray());

			if (!typed.StartsWith('+'))
			{
				// With no +, a leading 00 is an international prefix. A single leading 0 is
				// replaced by the booth's country code; without one the 0 stays and the number is
				// refused below.
				if (digits.StartsWith("00")) digits = digits[2..];
				else if (digits.StartsWith('0') && new string((countryCode ?? "").Where(char.IsDigit).ToArray()) is { Length: > 0 } code) digits = code + digits[1..];
			}

			// International number: country code plus subscriber number — 8 to 15 digits in all.
			// The result has no +, and it is rejected if it still begins with 0 after conversion.
			return digits.Length is >= 8 and <= 15 && digits[0] != '0' ? digits : null;
		}

		/// <summary>
		/// How a stored number reads back to the guest: international, with UK mobiles in the
		/// common groups ("+44 7700 900123"), rather than the raw run of digits the gateways want.
		/// An address comes back exactly as typed.
		/// </summary>
		public static string Display(string channel, string to)
		{
			// Short values come back unchanged. Only a 12-digit 44 number is grouped, as 44 then 4
			// digits then 6.
			if (channel == Email || to.Length < 6) return to;
			return "+" + (to.StartsWith("44") && to.Length == 12
				? "44 " + to.Substring(2, 4) + " " + to.Substring(6)
				: to);
		}

		/// <summary>
		/// How a guest's contact shows where others may see it. It shows enough to confirm it's
		/// yours and no more — an email keeps only its first letter and the part from the @ on,
		/// and a number keeps only its first three and last three digits.
		/// </summary>
		public static string Mask(string channel, string to)
		{
			if (channel == Email)
			{
				int at = to.IndexOf('@');
				return at > 0 ? to[0] + "•••" + to[at..] : "•••";
			}

			// Work out the groups the person sent to, so the masking keys off what is there to
			// show rather than a fixed number of characters.
			char[] chars = Display(channel, to).ToCharArray();
			// Masks by digit count, not position, so separators added by Display stay. Example:
			// 447700900123 becomes +44 7••• •••123.
			int digits = chars.Count(char.IsDigit);
			int seen = 0;
			for (int i = 0; i < chars.Length; i++)
			{
				if (!char.IsDigit(chars[i])) continue;
				// With six or fewer digits, nothing is masked.
				if (seen >= 3 && seen < digits - 3) chars[i] = '•';
				seen++;
			}
			return new string(chars);
		}

		/// <summary>Levenshtein distance, counting swapped adjacent letters as one — "gmial.com" is one move away from "gmail.com".</summary>
		static int Distance(string a, string b)
		{
			var d = new int[a.Length + 1, b.Length + 1];
			for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
			for (int j = 0; j <= b.Length; j++) d[0, j] = j;
			for (int i = 1; i <= a.Length; i++)
				for (int j = 1; j <= b.Length; j++)
				{
					d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
						d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
					// An adjacent transposition costs 1 instead of 2. This is the
					// optimal-string-alignment form, so a letter is never edited twice.
					if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
						d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
				}
			return d[a.Length, b.Length];
		}
	}
}

using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace VanillaFix
{
	// The text put in the tooltips: the game's lines as this module expects them, and
	// the same lines with the breakdown added.
	internal static class SkillText
	{
		private const string BonusColor = "#00BDFF";

		// The damage range shown at a skill level: a point from 0.4 to 1 with 0.15 either
		// side, kept within 0 and 1.
		public static void Range(float level, out float min, out float max)
		{
			float f = Mathf.Clamp01(level / 100f);
			float point = Mathf.Lerp(0.4f, 1f, f);
			min = Mathf.Clamp01(point - 0.15f);
			max = Mathf.Clamp01(point + 0.15f);
		}

		/// <summary>
		/// Kept in the same order as s_labels: each field read from the damage is paired with the
		/// label at its index.
		/// </summary>
		public static readonly string[] DamageFields = new string[]
		{
			"m_damage", "m_blunt", "m_slash", "m_pierce", "m_fire", "m_frost",
			"m_lightning", "m_poison", "m_spirit", "m_nonPlayer"
		};

		private static readonly string[] s_labels = new string[]
		{
			"$inventory_damage", "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
			"$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison",
			"$inventory_spirit", "NonPlayer"
		};

		/// <summary>
		/// Must match the game's line character for character, including the space before the
		/// closing tag, or the swap finds nothing.
		/// </summary>
		private const string DamageLine = "\n{0}: <color=orange>{1}</color> <color=yellow>({2}-{3}) </color>";

		// "skill {0}, effects {1}" in Japanese.
		private static readonly string s_japanese = "ス" + "キ" + "ル" + " {0}" + "、" + "効" + "果" + " {1}";

		// effective is the skill with its active modifiers; saved is the level stored on
		// the character.
		public static void Damage(float[] values, float effective, float saved, bool ja, out string mine, out string ours)
		{
			float minNow, maxNow, minSaved, maxSaved, min0, max0;
			Range(effective, out minNow, out maxNow);
			Range(saved, out minSaved, out maxSaved);
			Range(0f, out min0, out max0);

			StringBuilder m = new StringBuilder();
			StringBuilder o = new StringBuilder();
			for (int i = 0; i < values.Length && i < s_labels.Length; i++)
			{
				float base_ = values[i];
				if (base_ == 0f) continue;

				int intBase = Mathf.RoundToInt(base_);
				int now = Mathf.RoundToInt(base_ * minNow), hiNow = Mathf.RoundToInt(base_ * maxNow);
				int then = Mathf.RoundToInt(base_ * minSaved), hiThen = Mathf.RoundToInt(base_ * maxSaved);
				int noSkill = Mathf.RoundToInt(base_ * min0), hiNoSkill = Mathf.RoundToInt(base_ * max0);

				m.Append(string.Format(DamageLine, s_labels[i], intBase, now, hiNow));

				o.Append(string.Format(DamageLine, s_labels[i], intBase, noSkill, hiNoSkill));
				o.Append(Suffix(then - noSkill, hiThen - hiNoSkill, now - then, hiNow - hiThen, ja));
			}
			mine = m.ToString();
			ours = o.ToString();
		}

		// The block armour at a skill level, rounded as the tooltip shows it.
		private static string Power(float basePower, float level)
		{
			float f = Mathf.Clamp01(level / 100f);
			return (basePower + basePower * f * 0.5f).ToString("0");
		}

		public static void Block(float basePower, float effective, float saved, bool ja, out string mine, out string ours)
		{
			string now = Power(basePower, effective);
			string then = Power(basePower, saved);
			string noSkill = Power(basePower, 0f);

			mine = string.Format(BlockLine, basePower, now);

			int a, b, n;
			if (!Int(now, out a) || !Int(then, out b) || !Int(noSkill, out n))
			{
				// A number that does not parse leaves the line as the game wrote it.
				ours = mine;
				return;
			}
			// Lo and hi are the same here, so the suffix shows one number for each part.
			ours = string.Format(BlockLine, basePower, noSkill) + " " + Suffix(b - n, b - n, a - b, a - b, ja);
		}

		public static string BlockLineFor(float basePower, float power)
		{
			return string.Format(BlockLine, basePower, power.ToString("0"));
		}

		private const string BlockLine = "\n$item_blockarmor: <color=orange>{0}</color> <color=yellow>({1})</color>";

		// The cost lines as the tooltip writes them.
		public const string StaminaLine = "\n$item_staminause: <color=orange>{0}</color>";
		public const string EitrLine = "\n$item_eitruse: <color=orange>{0}</color>";
		public const string HealthLine = "\n$item_healthuse: <color=orange>{0}</color>";
		public const string HealthPercentLine = "\n$item_healthuse: <color=orange>{0}%</color>";
		public const string DrawLine = "\n$item_staminahold: <color=orange>{0}</color>/s";

		// The share of a cost left after the skill takes up to a third off.
		public static float CostKept(float saved)
		{
			return 1f - 0.33f * Mathf.Clamp01(saved / 100f);
		}

		// The game's line with the actual cost in brackets; while the key is held, the bare
		// cost in brackets and what the skill and the effects change.
		public static void Cost(string line, float bare, float kept, float actual, bool held, bool ja, out string mine, out string ours)
		{
			bool percent = line == HealthPercentLine;
			string unit = percent ? "%" : line == DrawLine ? "/s" : "";

			mine = string.Format(line, percent ? bare.ToString("0.0") : (object)bare);

			// Each figure is rounded to one decimal before subtracting, so the parts add up to the
			// shown figures. Example: bare 20, kept 0.835, actual 15 gives brackets 20, skill
			// -3.3, effects -1.7.
			double before = Round1(bare), after = Round1(bare * kept);
			double now = Round1(actual);
			ours = mine + " <color=yellow>(" + Number(held ? before : now, percent) + unit + ")</color>";
			if (held) ours += " " + Suffix(Signed(after - before), Signed(now - after), ja);
		}

		private static double Round1(float v)
		{
			return Math.Round(v, 1, MidpointRounding.AwayFromZero);
		}

		private static string Number(double v, bool percent)
		{
			return v.ToString(percent ? "0.0" : "0.#", CultureInfo.CurrentCulture);
		}

		private static bool Int(string s, out int v)
		{
			return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.CurrentCulture, out v);
		}

		public static string Suffix(int skillLo, int skillHi, int effectLo, int effectHi, bool ja)
		{
			return Suffix(Delta(skillLo, skillHi), Delta(effectLo, effectHi), ja);
		}

		private static string Suffix(string skill, string effects, bool ja)
		{
			return "<color=" + BonusColor + ">" + string.Format(ja ? s_japanese : "skill {0}, effects {1}", skill, effects) + "</color>";
		}

		// One signed difference when both ends agree, otherwise both as "+lo/+hi".
		private static string Delta(int lo, int hi)
		{
			if (lo == hi) return Signed(lo);
			return Signed(lo) + "/" + Signed(hi);
		}

		private static string Signed(int v)
		{
			// Negatives carry their own minus sign from ToString.
			return (v < 0 ? "" : "+") + v.ToString(CultureInfo.InvariantCulture);
		}

		private static string Signed(double v)
		{
			// Rounded again to drop float noise left by the subtraction. Zero shows as "+0".
			v = Math.Round(v, 1, MidpointRounding.AwayFromZero);
			if (v == 0d) return "+0";
			return (v < 0 ? "-" : "+") + Math.Abs(v).ToString("0.#", CultureInfo.CurrentCulture);
		}
	}
}

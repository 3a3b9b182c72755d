/*
 * Treats the eight named int fields as an array through At, which returns a ref to the field for
 * an index, so Get, Set, Add and the element-wise operators share one loop. The comparison
 * operators need their test to hold for all eight counts, which makes >= and <= a partial order in
 * which neither may hold.
 */
using System;
using System.Collections.Generic;

namespace Assets.Code
{
	// A count of each of the eight carried resources (FreeResourceType 0..7).
	[Serializable]
	public struct ResourceAmount
	{
		public int Tree, Stone, Wheat, Charcoal, IronOre, Tools, Armament, Gold;

		static readonly string[] friendlyNames = { "Wood", "Stone", "Food", "Charcoal", "Iron", "Tools", "Armament", "Gold" };

		/// <summary>
		/// Indices 0 to 7 map to the fields in declaration order, and any other index throws.
		/// </summary>
		static ref int At(ref ResourceAmount a, int i)
		{
			switch (i)
			{
				case 0: return ref a.Tree;
				case 1: return ref a.Stone;
				case 2: return ref a.Wheat;
				case 3: return ref a.Charcoal;
				case 4: return ref a.IronOre;
				case 5: return ref a.Tools;
				case 6: return ref a.Armament;
				case 7: return ref a.Gold;
			}
			throw new ArgumentOutOfRangeException("type", (FreeResourceType)i, "not a carried resource");
		}

		public static ResourceAmount Make(FreeResourceType type, int count)
		{
			ResourceAmount a = new ResourceAmount();
			a.Set(type, count);
			return a;
		}

		public static string FriendlyName(FreeResourceType type)
		{
			// Indexes the names directly, so a type outside 0..7 throws IndexOutOfRangeException
			// rather than the error At gives.
			return friendlyNames[(int)type];
		}

		public int Get(FreeResourceType type)
		{
			return At(ref this, (int)type);
		}

		public void Set(FreeResourceType type, int count)
		{
			At(ref this, (int)type) = count;
		}

		public void Add(FreeResourceType type, int count)
		{
			At(ref this, (int)type) += count;
		}

		public void Add(ResourceAmount amount)
		{
			this = this + amount;
		}

		// Subtracts amount only if every count covers it.
		// Takes the amount only if every type it asks for is there (a type it doesn't ask for may even be short).
		public bool TrySubtract(ResourceAmount amount)
		{
			// Example: having 5 Wood and 0 Stone, asking for 3 Wood and -2 Stone passes, because a
			// count of 0 or less is not checked, and it leaves 2 Wood and 2 Stone.
			if (!All(this, amount, (have, asked) => asked <= 0 || have >= asked))
				return false;
			this = this - amount;
			return true;
		}

		public bool IsEmpty()
		{
			// True only when all eight counts are zero, so any negative count makes it false.
			return this == new ResourceAmount();
		}

		// "count Name" of each nonzero count, joined by separator.
		public string ToString(string separator)
		{
			List<string> parts = new List<string>();
			// Negative counts are listed too; only zeros are left out.
			for (int i = 0; i < 8; i++)
				if (At(ref this, i) != 0)
					parts.Add(At(ref this, i) + " " + friendlyNames[i]);
			return string.Join(separator, parts);
		}

		// This amount as a cost: each part in red where have does not cover it.
		public string NeedCost(ResourceAmount have, string separator)
		{
			List<string> parts = new List<string>();
			for (int i = 0; i < 8; i++)
			{
				int need = At(ref this, i);
				// Only positive needs are listed, and a zero or negative part is left out.
				if (need > 0)
					parts.Add(At(ref have, i) < need ? "<color=red>" + need + " " + friendlyNames[i] + "</color>" : need + " " + friendlyNames[i]);
			}
			return string.Join(separator, parts);
		}

		// One line "Name: stored/max" for each resource a store can hold.
		public static string ExplainAmounts(ResourceAmount stored, ResourceAmount max)
		{
			string str = string.Empty;
			// Types whose max is zero or less are skipped, whatever is stored.
			for (int i = 0; i < 8; i++)
				if (At(ref max, i) > 0)
					str += friendlyNames[i] + ": " + At(ref stored, i) + "/" + At(ref max, i) + "\n";
			return str;
		}

		static ResourceAmount Combine(ResourceAmount x, ResourceAmount y, Func<int, int, int> f)
		{
			ResourceAmount r = new ResourceAmount();
			for (int i = 0; i < 8; i++)
				At(ref r, i) = f(At(ref x, i), At(ref y, i));
			return r;
		}

		static bool All(ResourceAmount x, ResourceAmount y, Func<int, int, bool> f)
		{
			for (int i = 0; i < 8; i++)
				if (!f(At(ref x, i), At(ref y, i)))
					return false;
			return true;
		}

		public static ResourceAmount operator +(ResourceAmount x, ResourceAmount y) { return Combine(x, y, (a, b) => a + b); }
		public static ResourceAmount operator -(ResourceAmount x, ResourceAmount y) { return Combine(x, y, (a, b) => a - b); }
		public static ResourceAmount operator *(ResourceAmount x, ResourceAmount y) { return Combine(x, y, (a, b) => a * b); }
		/// <summary>
		/// Each count is scaled and cast to int, which truncates toward zero: 5 * 0.5 gives 2, and
		/// -5 * 0.5 gives -2.
		/// </summary>
		public static ResourceAmount operator *(ResourceAmount x, float f) { return Combine(x, x, (a, b) => (int)(a * f)); }
		public static bool operator >=(ResourceAmount x, ResourceAmount y) { return All(x, y, (a, b) => a >= b); }
		public static bool operator <=(ResourceAmount x, ResourceAmount y) { return All(x, y, (a, b) => a <= b); }
		public static bool operator ==(ResourceAmount x, ResourceAmount y) { return All(x, y, (a, b) => a == b); }
		public static bool operator !=(ResourceAmount x, ResourceAmount y) { return !(x == y); }
		// Whether any count is above / below n.
		public static bool operator >(ResourceAmount x, int n) { return !All(x, x, (a, b) => a <= n); }
		/// <summary>
		/// Example: counts of 3, -1 and zeros are both &gt; 2 and &lt; 0.
		/// </summary>
		public static bool operator <(ResourceAmount x, int n) { return !All(x, x, (a, b) => a >= n); }

		/// <summary>
		/// Equality compares all eight counts and the hash combines the same eight, so equal
		/// amounts hash alike.
		/// </summary>
		public override bool Equals(object o) { return o is ResourceAmount && this == (ResourceAmount)o; }
		public override int GetHashCode() { return HashCode.Combine(Tree, Stone, Wheat, Charcoal, IronOre, Tools, Armament, Gold); }
	}
}

/*
 * Holds tax adjustment lines, which split the book-minus-tax difference into Up or Down, and
 * yearly loss rows that track the used amount.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace GqDesk
{
	public class TaxAdj
	{
		public string Item { get; set; }

		public double Book { get; set; }

		public double Tax { get; set; }

		public double Up { get; set; }

		public double Down { get; set; }

		public string Basis { get; set; }

		public TaxAdj()
		{
			Item = "";
			Basis = "";
		}

		public TaxAdj(string item, double book, double tax, string basis)
		{
			Item = item;
			Book = book;
			Tax = tax;
			Basis = basis;
			// Book 100 and tax 70 give Up 30; book 70 and tax 100 give Down 30; equal amounts
			// leave both at zero.
			double d = book - tax;
			if (d > 0.0)
			{
				Up = d;
			}
			else
			{
				Down = -d;
			}
		}
	}

	public class LossRow
	{
		public int Year { get; set; }

		public double Amount { get; set; }

		public double Used { get; set; }

		public LossRow()
		{
		}

		public LossRow(int y, double a)
		{
			Year = y;
			Amount = a;
		}

		/// <summary>
		/// Never negative, even when Used exceeds Amount.
		/// </summary>
		public double Left => Math.Max(0.0, Amount - Used);
	}
}

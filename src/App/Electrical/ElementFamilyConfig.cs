/*
 * Serializable holder for one optional FamilyReference, whose Clone gives a copy with its own
 * reference object so that editing it leaves the original unchanged.
 */
using System.Runtime.Serialization;

namespace App.Electrical
{
    [DataContract]
    public class ElementFamilyConfig
    {
		private FamilyReference element;

		[DataMember(IsRequired = false)]
		public FamilyReference Element
		{
			get
			{
				return this.element;
			}
			set
			{
				this.element = value;
			}
		}

		/// <summary>
		/// The switch family that the placement commands read; the same reference as Element.
		/// </summary>
		public FamilyReference Chaveamento => this.Element;

		public ElementFamilyConfig Clone()
		{
			return new ElementFamilyConfig
			{
				Element = this.Element?.Clone()
			};
		}
    }
}

/*
 * Serializable set of four optional FamilyReference slots, persisted by TagFamilyStore.
 */
using System.Runtime.Serialization;

namespace App.Electrical
{
    [DataContract]
    public class TagFamilyConfig
    {
		private FamilyReference primary;

		private FamilyReference secondary;

		private FamilyReference tertiary;

		private FamilyReference quaternary;

		/// <summary>
		/// Any slot may be null after loading, since none is required; TagFamilyStore.ResolveTags
		/// accepts null and falls back to defaults.
		/// </summary>
		[DataMember(IsRequired = false)]
		public FamilyReference Primary
		{
			get
			{
				return this.primary;
			}
			set
			{
				this.primary = value;
			}
		}

		[DataMember(IsRequired = false)]
		public FamilyReference Secondary
		{
			get
			{
				return this.secondary;
			}
			set
			{
				this.secondary = value;
			}
		}

		[DataMember(IsRequired = false)]
		public FamilyReference Tertiary
		{
			get
			{
				return this.tertiary;
			}
			set
			{
				this.tertiary = value;
			}
		}

		[DataMember(IsRequired = false)]
		public FamilyReference Quaternary
		{
			get
			{
				return this.quaternary;
			}
			set
			{
				this.quaternary = value;
			}
		}

		/// <summary>
		/// Each slot is cloned separately and null slots stay null, so the copy shares no
		/// FamilyReference with the original.
		/// </summary>
		public TagFamilyConfig Clone()
		{
			return new TagFamilyConfig
			{
				Primary = this.Primary?.Clone(),
				Secondary = this.Secondary?.Clone(),
				Tertiary = this.Tertiary?.Clone(),
				Quaternary = this.Quaternary?.Clone()
			};
		}
    }
}

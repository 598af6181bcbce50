/*
 * Serializable name-and-code pair; both members are optional in JSON, so a missing field loads as
 * null.
 */
using System.Runtime.Serialization;

namespace App.Electrical
{
    [DataContract]
    public class FamilyReference
    {
		private string name;

		private string code;

		[DataMember(IsRequired = false)]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		[DataMember(IsRequired = false)]
		public string Code
		{
			get
			{
				return this.code;
			}
			set
			{
				this.code = value;
			}
		}

		public bool HasName()
		{
			return !string.IsNullOrWhiteSpace(this.Name);
		}

		/// <summary>
		/// A reference is complete only when Name and Code are both non-blank, and whitespace-only
		/// counts as blank.
		/// </summary>
		public bool IsComplete()
		{
			if (this.HasName())
			{
				return !string.IsNullOrWhiteSpace(this.Code);
			}
			return false;
		}

		/// <summary>
		/// Copies both strings into a new instance.
		/// </summary>
		public FamilyReference Clone()
		{
			return new FamilyReference
			{
				Name = this.Name,
				Code = this.Code
			};
		}
    }
}

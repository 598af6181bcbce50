/*
 * Immutable record of one device chosen by BreakerCatalog: catalog code, description, pole count
 * and display label, set once in the constructor and read through accessor methods.
 */
namespace App.Electrical
{
    public sealed class DeviceSpec
    {
		private readonly string code;

		private readonly string description;

		private readonly int poles;

		private readonly string label;

		public string Code()
		{
			return this.code;
		}

		public string Description()
		{
			return this.description;
		}

		public int Poles()
		{
			return this.poles;
		}

		public string Label()
		{
			return this.label;
		}

		public DeviceSpec(string code, string description, int poles, string label)
		{
			this.code = code;
			this.description = description;
			this.poles = poles;
			this.label = label;
		}
    }
}

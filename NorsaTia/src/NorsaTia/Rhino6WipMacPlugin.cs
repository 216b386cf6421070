using Rhino;
using McNeel.License;
using System;
using Rhino.PlugIns;

namespace NorsaTia
{
	public class Rhino6WipMacPlugin : PluginBase
	{
		public Rhino6WipMacPlugin()
		{ }

		/// <summary>
		/// Fixed identifier the licensing service keys this product on, kept separate from the
		/// Rhino plug-in identifier below.
		/// </summary>
		public override Guid ZooPluginId()             { return new Guid("C82EA3F9-EAD2-48B3-95AA-7AAAF5090F4A"); }
		public override string Web()                   { return "http://www.vendor.example"; }
		public override string ProductTitle()          { return "Rhino WIP for Mac"; }
		public override Guid RhinoPluginId()           { return new Guid("647CE25D-B13A-4D7C-8C66-F08C9BFA41DB"); }
		public override string ProductKeyTextMask()    { return ">MR6B-AAAA-AAAA-AAAA-AAAA-AAAA"; }
		internal override bool ProductIsCorrect(Product product) { return product == Product.Rhino; }
		/// <summary>
		/// Exact equality on a double, so only a version of exactly 6 passes; a fractional value
		/// such as 6.1 is rejected.
		/// </summary>
		internal override bool VersionIsCorrect(double version)  { return version == 6; }
		/// <summary>
		/// Only commercial and educational editions are accepted; every other edition value fails
		/// the check.
		/// </summary>
		internal override bool EditionIsCorrect(Edition edition) { return edition == Edition.Commercial || edition == Edition.Educational; }
	}
}

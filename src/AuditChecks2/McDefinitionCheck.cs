/*
 * Adapts a McCheckDef to the audit check interface. Describe falls back to the definition's name
 * when its description is blank. IsConfigured reports failure when no Collect delegate exists. Run
 * applies any per-definition budget to the shared context and then hands the context and writer to
 * Collect.
 */
using App.Resources;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using WallSplitting;

namespace AuditChecks2
{
	public sealed class McDefinitionCheck : AuditCheckBase
	{
		public McDefinitionCheck(McCheckDef definition)
		{
			this.Definition = definition;
		}

		public McCheckDef Definition { get; }

		public override string Describe(AuditRuleset ruleset)
		{
			string describe = this.Definition.Describe;
			if (!string.IsNullOrWhiteSpace(describe))
			{
				return describe;
			}
			return this.Definition.Name;
		}

		public override bool IsConfigured(AuditRuleset ruleset, out string reason)
		{
			if (this.Definition.Collect == null)
			{
				reason = StringTable.LoadString5003();
				return false;
			}
			reason = null;
			return true;
		}

		public override void Run(AuditContext ctx, AuditSectionWriter notes)
		{
			// A definition without a budget leaves whatever budget the context already carries.
			if (this.Definition.Budget != null)
			{
				ctx.Budget = this.Definition.Budget.Value;
			}
			this.Definition.Collect(ctx, notes);
		}

		public override string Key
		{
			get
			{
				return this.Definition.Key;
			}
		}

		public override string Title
		{
			get
			{
				return this.Definition.Name;
			}
		}

		public override string Family
		{
			get
			{
				return StringTable.LoadString5002();
			}
		}
	}
}

/*
 * Defines what each entry in the add-in tree offers: display text, enabled state, explore and
 * toggle commands, option access and child listing.
 */
using PH.DataTree;
using System.Collections.Generic;

namespace AddInManager
{
	// one Items
	public interface IAddInInfo: IToTreeNode
	{
		string Text{get;}
		bool Active{get;}
		// commands
		void Explore();
		void Activate(bool on);
		// addin specific option
		bool GetAddinOptions(out bool preload, out int loadBehavior, out string fullName);
		void SetAddinOptions(bool? preload, int? loadBehavior);
		// hierarchy
		IEnumerable<IAddInInfo> GetChildren();
	}

}

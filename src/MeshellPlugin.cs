using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.Windows.Forms;
using Rhino.Display;

namespace Meshell {
	// Provides the plugin's singleton instance 
	[System.Runtime.InteropServices.Guid("8a6d3ecd-8b80-4348-9313-a43630901045")]
	public class MeshellPlugin : Rhino.PlugIns.PlugIn {
		/// <summary>
		/// Rhino creates the plug-in when loading it, and this sets the shared instance.
		/// </summary>
		public MeshellPlugin() { Instance = this; }

		///<summary>Gets the only instance of the MeshellPlugin plug-in.</summary>
		public static MeshellPlugin Instance { get; private set; }
	}
}

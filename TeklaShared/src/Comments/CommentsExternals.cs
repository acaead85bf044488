using PluginCore.Comments.PostModels.Project;
using PluginCore.RPC;
using RalsaRo.Geometry3D;
using System;
using System.Collections.Generic;

namespace TeklaShared.Comments
{
    /// <summary>
    /// Delegates that the CAD-specific side assigns, so the shared comments code can reach the CAD
    /// without referencing its API. CommentsShared keeps the assigned instance in a static field,
    /// so the last instance given to any CommentsShared serves all of them.
    /// </summary>
    public class CommentsExternals
    {
        /// <summary>
        /// Adds an Add panel to the CAD with specific stick
        /// status - status/starting navigate page for the page
        /// </summary>
        public Action<string, string, bool> AddStickyButton;

        /// <summary>
        /// Opens the url in the users default browser.
        /// </summary>
        public Action OpenExternalUrlMethod;

        /// <summary>
        /// Closes all Calbedex Add-ins in the CAD.
        /// </summary>
        public Action BoxCommentAllClosed;

        /// <summary>
        /// Tells the CAD that a specific Session is closed.
        /// </summary>
        public Action BoxCommentProjectChangedMethod;


        /// <summary>
        /// Change the current axis from teklas coordinate system to revits
        /// </summary>
        public Func<Point3DPostProperty, Point3DPostProperty> ChangeToInternalTekla;

        /// <summary>
        /// Change the current axis from revits coordinate system to teklas
        /// </summary>
        public Func<Point3DPostProperty, Point3DPostProperty> ChangeToExternalTekla;

        /// <summary>
        /// Changes the axis from using a normal to direct direction
        /// </summary>
        public Func<Point3DPostProperty, Point3DPostProperty> NormalToDirection;

        /// <summary>
        /// Opens the drawing with the given external id
        /// </summary>
        public Func<string, PluginService, bool> SelectFileByExternalID;

        /// <summary>
        /// Isolates and selects the model elements by their IFC GUIDs and sets the camera
        /// </summary>
        public Func<int, List<string>, List<string>, Double3, Double3, Double3, string, bool, bool> IsolateElementsInModelByIDs;
    }
}

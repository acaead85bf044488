/*
 * Plain data holder for a saved view: camera position, direction, up vector and field of view,
 * together with the clipping planes, selected, coloured and peeled elements, the model GUIDs, the
 * location type, and whether elements start hidden.
 */
using RalsaRo.Geometry3D;
using System.Collections.Generic;

namespace PluginCore.RPC.Models.ClashModels
{
    public class LocationModel
    {
        public string Guid;
        public LocationImage Snapshot;
        public Double3 ViewPoint;
        public Double3 Direction;
        public Double3 UpVector;
        public double FieldOfView;
        public List<BoxCommentLocationModelClippingPlane> ClippingPlanes;
        public List<BoxCommentLocationModelComponent> SelectedElements;
        public List<BoxCommentLocationModelColoring> ColorMappings;
        public List<BoxCommentLocationModelComponent> PeelingElements;
        public List<string> ModelGuids;
        public BCF_LocationType LocationType;
        public bool ElementsDefaultHidden;
    }
}

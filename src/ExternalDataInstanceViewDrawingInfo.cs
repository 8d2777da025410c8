using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;


namespace Autodesk.CoordinationModelDB
{
    // class that keeps the camera, clip rectangle and clip planes of the drawing of a view
    internal class DrawInfo
    {
        public Camera camera;
        public Rectangle clipRect;
        public List<ClipPlane> clipPlanes;
    }

    /// <summary>
    /// Drawing state of one external data instance. Color overrides and preselection are kept per
    /// view, while selection is shared by all views. Each mutator returns whether the views need to
    /// be refreshed.
    /// </summary>
    internal class ExternalDataInstanceViewDrawingInfo
    {
        // this is the id of the corresponding external data instance
        private ElementId RvtInstanceId;

        // dictionary with key the id of the view that this drawing information is created for.
        // value is again a dictionary, with key the Naviswordks object id and value the custom color that will override the current coloring
        // Note : the view id can be a valid Revit view id or InvalidElementId to denote that it applies to all the views
        private Dictionary<ElementId, Dictionary<ulong, Color>> ViewsObjectColors = new Dictionary<ElementId, Dictionary<ulong, Color>>();

        // dictionary with key the id of the view that this drawing information is created for.
        // value the pre-selected Navisworks object id
        // Note : the view id can't be a InvalidElementId, it should be a valid Revit view id
        private Dictionary<ElementId, ulong> ViewPreselectedObjects = new Dictionary<ElementId, ulong>();

        // hashset of the Navisworks object ids that are selected
        private HashSet<ulong> SelectedObjects = new HashSet<ulong>();

        // dictionary with keys the view id and value the camera, clip rect and clip planes of the drawing for the buffer
        private Dictionary<ElementId, DrawInfo> ViewsDrawInfo = new Dictionary<ElementId, DrawInfo>();

        /// <summary>
        /// Constructor of the drawing info per external data instance
        /// </summary>
        /// <param name="instanceId"> If of the external data instance </param>
        public ExternalDataInstanceViewDrawingInfo(ElementId instanceId)
        {
            RvtInstanceId = instanceId;
        }


        /// <summary>
        /// Removes Navisworks objects with their colors from the drawing information per view or if no view is provided for all the views. It can also accept a null or empty parameter that indicates all the Navisworks object ids of the view will be removed.
        /// </summary>
        /// <param name="viewId"> The viewId that the Navisworks object ids are going to be removed from. If null it means the objectids are going to be removed from every view </param>
        /// <param name="objectIds"> The list of Navisworks object ids whose color info is going to be removed. If null or empty all the color info will be removed per the view or all the views </param>
        /// <returns> Returns true if the drawing info has been changed and the data manager would need to notify for changes in the views </returns>
        public bool RemoveObjectColors(ElementId viewId = null, List<ulong> objectIds = null)
        {
            // informDataManager is always true, so OR-ing it in simply marks a change.
            bool informDataManager = true;

            bool hasChanged = false;

            // With nothing stored, no combination of arguments changes anything and false is
            // returned.
            if ((null == ViewsObjectColors) || (ViewsObjectColors.Count < 1)) { return hasChanged; }

            // Every view is cleared. The change is reported even if all view tables were already
            // empty.
            if (null == viewId && null == objectIds)
            {
                hasChanged |= informDataManager;
                ViewsObjectColors.Clear();
                return hasChanged;
            }

            // An empty objectIds list also reaches this branch, removes nothing and returns false.
            // The all-views entry is searched like any other view.
            if (null == viewId)
            {
                // remove object ids from all view ids
                foreach (var viewTable in ViewsObjectColors)
                {
                    foreach (var objectId in objectIds)
                    {
                        hasChanged |= viewTable.Value.Remove(objectId);
                    }
                }
            }
            else
            {
                if (null != objectIds)
                {
                    // there is viewId index and there are object ids to remove
                    Dictionary<ulong, Color> viewTable = null;
                    // An unknown view leaves everything unchanged.
                    if (ViewsObjectColors.TryGetValue(viewId, out viewTable))
                    {
                        foreach (var objectId in objectIds)
                        {
                            hasChanged |= viewTable.Remove(objectId);
                        }
                    }
                }
                else
                {
                    // there is viewId, remove all the data
                    Dictionary<ulong, Color> viewTable = null;
                    // The view keeps its key with an empty table. A change is reported only if the
                    // table had entries.
                    if (ViewsObjectColors.TryGetValue(viewId, out viewTable))
                    {
                        hasChanged |= viewTable.Count > 0;
                        ViewsObjectColors[viewId].Clear();
                    }
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Adds Navisworks object ids and their custom colors per the viewId in the drawing information
        /// </summary>
        /// <param name="viewId"> the view id where this coloring belongs to. if null it applies to every view </param>
        /// <param name="objectColors"> dictionary with the Navisworks object ids and their colors that will override their original coloring in the visualization </param> 
        /// <returns> Returns true if the drawing info has been changed and the data manager would need to notify for changes in the views </returns>
        public bool AddObjectColors(ElementId viewId, Dictionary<ulong, Color> objectColors)
        {
            bool informDataManager = true;
            
            bool hasChanged = false;

            // we dont do anything if no Navisworks object ids to be added
            if ((null == objectColors) || (objectColors.Count < 1)) { return hasChanged; }

            if (null == ViewsObjectColors)
            {
                ViewsObjectColors = new Dictionary<ElementId, Dictionary<ulong, Color>>();
            }

            if (null != viewId)
            {
                Dictionary<ulong, Color> viewTable = null;
                // A first entry for the view stores a copy, so later edits to objectColors by the
                // caller do not leak in.
                if (!ViewsObjectColors.TryGetValue(viewId, out viewTable))
                {
                    ViewsObjectColors[viewId] = new Dictionary<ulong, Color>(objectColors);
                    hasChanged |= informDataManager;
                }
                else
                {
                    // add only the objects that are not there and if different color value override the color too
                    foreach (var objectColorRec in objectColors)
                    {
                        Color overrideColor = null;
                        // An entry is written when it is absent, null or unequal to the new color.
                        // Entries not named in objectColors are kept.
                        if (!viewTable.TryGetValue(objectColorRec.Key, out overrideColor) || null == overrideColor || overrideColor != objectColorRec.Value)
                        {
                            viewTable[objectColorRec.Key] = objectColorRec.Value;
                            hasChanged = true;
                        }
                    }
                }
            }
            else
            {
                // store it to all views
                ElementId allViews = ElementId.InvalidElementId;
                // With nothing stored yet, the colors go only under InvalidElementId, the
                // all-views key.
                if (ViewsObjectColors.Count == 0)
                {
                    ViewsObjectColors[allViews] = new Dictionary<ulong, Color>(objectColors);
                    hasChanged |= informDataManager;
                }
                else
                {
                    // Otherwise the all-views entry is created empty so the loop below fills it,
                    // and the colors are also merged into every per-view table. For example, {A:
                    // {1: red}} plus {2: blue} becomes {A: {1: red, 2: blue}, all views: {2:
                    // blue}}.
                    if (!ViewsObjectColors.ContainsKey(allViews))
                    {
                        ViewsObjectColors[allViews] = new Dictionary<ulong, Color>();
                    }
                    // A snapshot is enumerated because entries of the dictionary are replaced
                    // inside the loop.
                    foreach (var viewTable in ViewsObjectColors.ToList())
                    {
                        Dictionary<ulong, Color> objectTable = viewTable.Value;
                        // no records for this view
                        if ((null == objectTable) || (objectTable.Count < 1))
                        {
                            // A null or empty table is replaced by a copy of the new colors rather
                            // than merged.
                            ViewsObjectColors[viewTable.Key] = new Dictionary<ulong, Color>(objectColors);
                            hasChanged |= informDataManager;
                            continue;
                        }

                        // add only the objects that are not there and if different color value override the color too
                        foreach (var objectColorRec in objectColors)
                        {
                            Color overrideColor = null;
                            if (!objectTable.TryGetValue(objectColorRec.Key, out overrideColor) || null == overrideColor || overrideColor != objectColorRec.Value)
                            {
                                objectTable[objectColorRec.Key] = objectColorRec.Value;
                                hasChanged |= informDataManager;
                            }
                        }
                    }
                }
            }

            return hasChanged;

        }

        /// <summary>
        /// Adds a list of Navisworks object ids of selected objects. Any other previous selected objects in the drawing information will stay selected too
        /// </summary>
        /// <param name="objectIds"> The hashset of selected object ids that will be appended to the selection </param>
        /// <returns> Returns true if the drawing info has been changed as there was an addition of selected Navisworks object ids </returns>
        public bool AddSelectedObjects(HashSet<ulong> objectIds)
        {
            bool hasChanged = false;
            if ((null == objectIds) || (objectIds.Count < 1)) { return hasChanged; }

            if (null == SelectedObjects)
            {
                SelectedObjects = new HashSet<ulong>();
            }
            foreach (var objectId in objectIds)
            {
                // True if at least one id was not selected before. Ids that are already selected
                // do not count.
                hasChanged |= SelectedObjects.Add(objectId);
            }
            return hasChanged;
        }

        /// <summary>
        /// Removes Navisworks object ids from selection. If no hasset or empty passed all the Navisworks object ids in the drawing information will be removed
        /// </summary>
        /// <param name="objectIds"> The hashset of object ids to remove from the selection </param>
        /// <returns> Returns true if the drawing info has been changed as there was removal of selected Navisworks object ids </returns>
        public bool RemoveSelectedObjects(HashSet<ulong> objectIds)
        {
            bool hasChanged = false;
            // A null or empty set clears the whole selection, reporting a change only if something
            // was selected.
            if ((null == objectIds) || (objectIds.Count < 1))
            {
                hasChanged = (null != SelectedObjects) && (SelectedObjects.Count > 0);
                if (hasChanged)
                {
                    // clears whatever is selected
                    SelectedObjects.Clear();
                }
            }
            else
            {
                // not clearing, just removing the passed object ids
                if ((null != SelectedObjects) && (SelectedObjects.Count > 0))
                {
                    foreach (var objectId in objectIds)
                    {
                        hasChanged |= SelectedObjects.Remove(objectId);
                    }
                }
            }
            return hasChanged;
        }


        /// <summary>
        /// Stores a preselected Navisworks object id in the drawing information per view
        /// </summary>
        /// <param name="viewId">The view id for which the preselection should be in effect</param>
        /// <param name="objectId">The object id of the preselected Navisworks object</param>
        /// <returns> Returns true if the drawing info has been changed</returns>
        public bool AddPreselectedObject(ElementId viewId, ulong objectId)
        {
            if (null == viewId) { return false; }

            if (null == ViewPreselectedObjects)
            {
                ViewPreselectedObjects = new Dictionary<ElementId, ulong>();
            }
            // Each view holds a single preselection. A new one replaces the old, and true is
            // returned even when the id is the same.
            ViewPreselectedObjects[viewId] = objectId;
            return true;
        }

        /// <summary>
        /// Removes a preselected Navisworks object in the drawing information per view
        /// </summary>
        /// <param name="viewId">The view id for which the preselection should not be valid anymore</param>
        /// <param name="objectId">The object id of the preselected Navisworks object</param>
        /// <returns> Returns true if the drawing info has been changed</returns>
        public bool RemovePreselectedObject(ElementId viewId, ulong objectId)
        {
            bool hasChanged = false;
            if (null != viewId)
            {
                ulong preselectedObjectId = 0;
                if (ViewPreselectedObjects.TryGetValue(viewId, out preselectedObjectId))
                {
                    // The preselection is removed only if the stored id matches, so removing an
                    // older preselection does not clear a newer one.
                    if (preselectedObjectId == objectId)
                    {
                        hasChanged = ViewPreselectedObjects.Remove(viewId);
                    }
                }
            }
            return hasChanged;
        }


        /// <summary>
        /// Gets the Navisworks objects colors to use for drawing. This will take into account associated coloring and the coloring that should be used because of selection and preselection 
        /// </summary>
        /// <param name="viewId">The view id that the drawing should be applied to</param>
        /// <returns>There is a dictionary that is translated to a Navisworks objects and color</returns>
        public Dictionary<ulong, Color> GetObjectsColoringForDraw(ElementId viewId)
        {
            // the records to be drawn colored
            Dictionary<ulong, Color> objectIdsToDrawWithColor = new Dictionary<ulong, Color>();

            // preselection gets preference when drawing Navisworks objects
            if ((null != ViewPreselectedObjects) && (null != viewId))
            {
                // Priority is preselection, then selection, then the view's own colors, then
                // all-views colors, and each step skips ids already taken. For example,
                // preselected 5, selected {5, 6}, view colors {6: red, 7: green} and all-views {7:
                // blue, 8: blue} give 5 the preselection color, 6 the selection color, 7 green and
                // 8 blue.
                ulong preselectedObjectId = 0;
                if (ViewPreselectedObjects.TryGetValue(viewId, out preselectedObjectId))
                {
                    // Colors are read from the color options on every call, so a change there
                    // shows on the next draw.
                    Color toBeObjectColor = ColorOptions.GetColorOptions().PreselectionColor;
                    objectIdsToDrawWithColor.Add(preselectedObjectId, toBeObjectColor);
                }
            }

            // add all the selected objects of this instance - if preselected object one of them it gets preselection color priority
            if ((null != SelectedObjects) && (SelectedObjects.Count > 0))
            {
                Color toBeObjectColor = ColorOptions.GetColorOptions().SelectionColor;

                foreach (var selectedObjectId in SelectedObjects)
                {
                    // this selected object has been added as preselected object. ignore it
                    if (objectIdsToDrawWithColor.ContainsKey(selectedObjectId))
                    {
                        continue;
                    }

                    objectIdsToDrawWithColor.Add(selectedObjectId, toBeObjectColor);
                }
            }
            
            // add any objects associations this has per the current view.
            if ((null != ViewsObjectColors) && (ViewsObjectColors.Count > 0))
            {
                // add the association of the view first as it should override the one for all the views
                if ((viewId != null) && (viewId != ElementId.InvalidElementId))
                {
                    Dictionary<ulong, Color> objectColorsPerView = null;
                    if (ViewsObjectColors.TryGetValue(viewId, out objectColorsPerView))
                    {
                        foreach (var objectColor in objectColorsPerView)
                        {
                            // do not override ones that are selected or preselected. give them priority
                            if (objectIdsToDrawWithColor.ContainsKey(objectColor.Key))
                            {
                                continue;
                            }
                            objectIdsToDrawWithColor.Add(objectColor.Key, objectColor.Value);
                        }
                    }

                    // add the ones that are for all the views
                    Dictionary<ulong, Color> objectColorsAllViews = null;
                    if (ViewsObjectColors.TryGetValue(ElementId.InvalidElementId, out objectColorsAllViews))
                    {
                        foreach (var objectColor in objectColorsAllViews)
                        {
                            // do not override ones that are selected or preselected or the association per view. give them priority
                            if (objectIdsToDrawWithColor.ContainsKey(objectColor.Key))
                            {
                                continue;
                            }
                            // do not override the ones defined in the association per view too
                            if ((objectColorsPerView != null) && (objectColorsPerView.ContainsKey(objectColor.Key)))
                            {
                                continue;
                            }
                            objectIdsToDrawWithColor.Add(objectColor.Key, objectColor.Value);
                        }
                    }
                }
                else
                {
                    // no view, take ones that are for all views
                    Dictionary<ulong, Color> objectColorsAllViews = null;
                    // This branch is reached for a null view or InvalidElementId, and only the
                    // all-views table applies.
                    if (ViewsObjectColors.TryGetValue(ElementId.InvalidElementId, out objectColorsAllViews))
                    {
                        foreach (var objectColor in objectColorsAllViews)
                        {
                            // preselected or selected go first.
                            if (objectIdsToDrawWithColor.ContainsKey(objectColor.Key))
                            {
                                continue;
                            }
                            objectIdsToDrawWithColor.Add(objectColor.Key, objectColor.Value);
                        }
                    }
                }
            }
            return objectIdsToDrawWithColor;
        }

        /// <summary>
        /// Adds drawing/buffering information per view if this is not added already
        /// </summary>
        /// <param name="viewId">The view for which we have the buffering information</param>
        /// <param name="drawInfo">The buffering information, as calculated by DirectContext3D drawing functions</param>
        public void AddDrawInfo(ElementId viewId, DrawInfo drawInfo)
        {
            if (null == ViewsDrawInfo)
            {
                ViewsDrawInfo = new Dictionary<ElementId, DrawInfo>();
            }

            // InvalidElementId and null draw info are ignored. An existing entry for the view is
            // replaced.
            if (viewId != ElementId.InvalidElementId && drawInfo != null)
            {
                ViewsDrawInfo[viewId] = drawInfo;
            }
        }

        /// <summary>
        /// Gets the buffering information per view if exists 
        /// </summary>
        /// <param name="viewId"> The view id for which we require the buffering information </param>
        /// <returns>If no buffering information for that view, null retuned. If not, the buffering information</returns>
        public DrawInfo GetDrawInfo(ElementId viewId)
        {
            DrawInfo drawInfo = null;

            // Returns null for InvalidElementId or for a view with no stored draw info.
            if (viewId != ElementId.InvalidElementId && null != ViewsDrawInfo)
            {
                ViewsDrawInfo.TryGetValue(viewId, out drawInfo);
            }

            return drawInfo;
        }
    }
}

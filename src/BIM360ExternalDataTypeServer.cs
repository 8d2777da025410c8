/*
 * Implements a Revit external data type server that links model views from cloud or file sources,
 * keyed by each link's data source string. Revit calls the public members to draw, bound, pick,
 * snap, colour, select and query parameters. Most calls resolve a CacheData entry through
 * GetOrSetupNWCDrawing, which creates the drawing lazily through CreateNWCDrawingData or reuses
 * one that the asynchronous reload path preloaded into NWCDrawingsDataCache. CacheData holds the
 * drawing, the draw and colour state for each document, instance and view, and the two-way map
 * between the integer object keys given to Revit and the drawing's ulong ids. Draw must run for a
 * view before Pick, AddObjectSnaps or AdjustLocalPointForMirroring can use that view, because they
 * read the camera that Draw records.
 */
using Autodesk.CoordinationModelDB.Analytics;
using Autodesk.CoordinationModelDB.Derivatives;
using Autodesk.CoordinationModelDB.ForgeUtils;
using Autodesk.CoordinationModelDB.Properties;
using Autodesk.Forge;
using Autodesk.Forge.Client;
using Autodesk.Forge.Model;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Autodesk.CoordinationModelDB
{
  public class BIM360ExternalDataTypeServer : IExternalDataTypeServer, IExternalServer
  {
    /// <summary>
    /// Lower bound for the pick tolerance in Pick, so PickBox, which passes a pickEps of 0.0, still
    /// hands the drawing a positive tolerance.
    /// </summary>
    private const double DOUBLE_EPS = 1.0E-09;

    /// <summary>
    /// Fixed identity of this server: GetServerId returns it, GetBIM360ExternalDataTypeServer looks
    /// the registered instance up by it, and CreateExternalDataTypeFromSourceId stamps it as the
    /// server id of new types.
    /// </summary>
    private static Guid _id = new Guid("4BA88162-E72E-4901-B446-1E25081AD74A");

    public static Guid Id => _id;

    /// <summary>
    /// Static, so it is shared by every instance; while it is unset, GetNewExternalDataType returns
    /// an empty type carrying Guid.Empty ids.
    /// </summary>
    public static IBIM360ModelBrowserUIProxy UIProxy { get; set; }

    /// <summary>
    /// When null, UpdateToLatestVersion still commits the new version but skips the change check,
    /// and the asynchronous reload only posts a warning.
    /// </summary>
    public ILightboxProxy LightboxProxy { get; set; }

    private string _title = Resources.String_ExternalDataTypeServerName;
    private IList<ExternalDataPropertyInfo> _propertiesInfo = new List<ExternalDataPropertyInfo>();
    /// <summary>
    /// Both flags read the same debug mode once, at construction, so journal timings and the
    /// parameter file dump always switch on together.
    /// </summary>
    private bool DumpPerfInJournal = Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("Lightbox_InternalUtilities");
    private bool DumpParamsInFile = Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("Lightbox_InternalUtilities");
    /// <summary>
    /// One entry per data source, matched with the default case-sensitive string comparer;
    /// ForceReloadCloudLink instead searches these entries ignoring case.
    /// </summary>
    private Dictionary<string, CacheData> _loadedDrawings = new Dictionary<string, CacheData>();
    /// <summary>
    /// Holds drawings that ReloadLatestVersionAndCheckForChangesAsync prepared on a pool thread;
    /// GetOrSetupNWCDrawing adopts one when it first needs a drawing for that source.
    /// </summary>
    private NWCDrawingsDataCache _drawingsDataCache = new NWCDrawingsDataCache();
    /// <summary>
    /// Drawings that RemoveDataFromCache closed; they are destroyed only later, in RemoveDataCache.
    /// </summary>
    private List<NavisworksDrawing.NavisworksDrawing> _drw2BeDestroyed = new List<NavisworksDrawing.NavisworksDrawing>();
    /// <summary>
    /// Serialises file-cache copying and drawing creation, which run on the caller's thread from
    /// GetOrSetupNWCDrawing and on a pool thread from the asynchronous reload.
    /// </summary>
    private readonly object _NWCDwgCreateLock = new object();

    /// <summary>
    /// With bSetup false this is a plain lookup that returns null for an unknown source. With
    /// bSetup true it registers a missing entry, reusing data.Id or minting a new Guid when that Id
    /// is empty, and then attempts to obtain a drawing. The attempt happens only while the drawing
    /// is null and the status is still NotSet. After a failure the status is Error or NotFound, so
    /// later calls return the entry with a null drawing and do not retry until ForceReloadCloudLink
    /// runs or the entry is removed.
    /// </summary>
    private CacheData GetOrSetupNWCDrawing(ExternalDataType data, bool bSetup = true)
    {
      CacheData cacheData = null;
      this._loadedDrawings.TryGetValue(data.DataSource, out cacheData);
      if (bSetup)
      {
        if (cacheData == null)
        {
          cacheData = new CacheData();
          cacheData.extDataTypeId = data.Id != Guid.Empty ? data.Id : Guid.NewGuid();
          cacheData.DataSource = data.DataSource;
          this._loadedDrawings.Add(data.DataSource, cacheData);
        }
        if (cacheData.drawing == null && cacheData.DrawingStatus == DrawingCreateStatus.NotSet)
        {
          // A drawing preloaded by the asynchronous reload is taken as is; this branch leaves
          // DrawingStatus at NotSet, which GetStatus reports as Valid.
          NavisworksDrawing.NavisworksDrawing drawing = this._drawingsDataCache.GetData(data.DataSource);
          if (drawing == null)
            cacheData.DrawingStatus = this.CreateNWCDrawingData(data.DataSource, out cacheData.drawing);
          else
            cacheData.drawing = drawing;
        }
      }
      return cacheData;
    }

    /// <summary>
    /// Lookup only, never creates anything: isInCache tells whether an entry exists, and the result
    /// is true only when that entry also holds a drawing.
    /// </summary>
    private bool isNWCDrawingLoaded(ExternalDataType data, out bool isInCache)
    {
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      isInCache = cacheData != null;
      return isInCache && cacheData.drawing != null;
    }

    /// <summary>
    /// Fetches the instance that Revit registered under Id, so static members can reach its cache;
    /// returns null when the service is not a MultiServerService or the server found under Id is of
    /// another type.
    /// </summary>
    public static BIM360ExternalDataTypeServer GetBIM360ExternalDataTypeServer()
    {
      MultiServerService service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalDataTypeService) as MultiServerService;
      if (service != null)
      {
        if (service.GetServer(Id) is BIM360ExternalDataTypeServer)
          return service.GetServer(Id) as BIM360ExternalDataTypeServer;
      }
      return null;
    }

    /// <summary>
    /// Builds the column list shown for link types, in a fixed order; each KeyName is a
    /// LinkProperties member name such as "ModelName", the same form used as keys in the property
    /// dictionaries built in CreateExternalDataInstanceFromDataSource.
    /// </summary>
    public BIM360ExternalDataTypeServer()
    {
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.ModelName.ToString(),
        DisplayName = Resources.String_ExternalDataModelNameColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.Status.ToString(),
        DisplayName = Resources.String_ExternalDataStatusColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.Path.ToString(),
        DisplayName = Resources.String_ExternalDataPathColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.PathType.ToString(),
        DisplayName = Resources.String_ExternalDataPathTypeColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.Size.ToString(),
        DisplayName = Resources.String_ExternalDataSizeColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.Count.ToString(),
        DisplayName = Resources.String_ExternalDataCountColumnHeader
      });
      this._propertiesInfo.Add(new ExternalDataPropertyInfo()
      {
        KeyName = LinkProperties.DisplayVersion.ToString(),
        DisplayName = Resources.String_ExternalDataVersionColumnHeader
      });
    }

    public string GetTopicId() => "ID_COORDINATION_MODEL";

    /// <summary>
    /// Asks the UI proxy for a new link type and registers its data source with a null drawing and
    /// a NotSet status, so the drawing is only built on the first Draw, GetOutline or other setup
    /// call. When the source already has an entry, the returned type takes that entry's id, so one
    /// source keeps one id.
    /// </summary>
    public ExternalDataType GetNewExternalDataType(Autodesk.Revit.DB.Document doc, bool isLocal, ExternalDataType curData)
    {
      ExternalDataType externalDataType = null;
      if (UIProxy != null)
        externalDataType = UIProxy.GetNewExternalDataType(doc, Id, isLocal, curData);
      if (externalDataType != null)
      {
        CacheData cacheData = null;
        this._loadedDrawings.TryGetValue(externalDataType.DataSource, out cacheData);
        if (cacheData == null)
        {
          this._loadedDrawings.Add(externalDataType.DataSource, new CacheData()
          {
            extDataTypeId = externalDataType.Id,
            drawing = null,
            DataSource = externalDataType.DataSource
          });
        }
        else
        {
          externalDataType.Id = cacheData.extDataTypeId;
        }
      }
      // Returns an empty type rather than null when there is no proxy or the proxy returned
      // nothing.
      return externalDataType ?? new ExternalDataType(Guid.Empty, Guid.Empty, new Dictionary<string, string>());
    }

    /// <summary>
    /// Tears down everything held for one data source: it closes the drawing and queues it for
    /// destruction, drops the entry and any preloaded drawing, and for rooted paths deletes the
    /// local copy that CreateNWCDrawingData made through the file cache. A null data type or a null
    /// DataSource is ignored.
    /// </summary>
    private void RemoveDataFromCache(Autodesk.Revit.DB.Document doc, ExternalDataType data)
    {
      if (data == null || data.DataSource == null)
        return;
      CacheData cacheData = null;
      this._loadedDrawings.TryGetValue(data.DataSource, out cacheData);
      if (cacheData != null && cacheData.drawing != null)
      {
        try
        {
          // Queued before Close, so a drawing whose Close throws is still destroyed later by
          // RemoveDataCache.
          this._drw2BeDestroyed.Add(cacheData.drawing);
          cacheData.drawing.Close();
        }
        catch (Exception ex)
        {
          Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(ex.Message, "Jane Roe", "15-Jun-2022");
        }
        cacheData.drawing = null;
      }
      this._loadedDrawings.Remove(data.DataSource);
      this._drawingsDataCache.RemoveData(data.DataSource);
      // Only rooted paths were copied through the file cache, so relative and cloud sources have
      // no copy to delete.
      if (!PathUtilities.IsPathRooted(data.DataSource))
        return;
      FileCache fileCache = CoordinationModelDBApplication.GetFileCache();
      if (fileCache == null)
        return;
      fileCache.DeleteCopy(data.DataSource);
    }

    public void DataRemoved(Autodesk.Revit.DB.Document doc, ExternalDataType data) => this.RemoveDataFromCache(doc, data);

    /// <summary>
    /// Opens a drawing for a source and returns its status, with the drawing handed back through
    /// the out parameter. A rooted path is first replaced by a fresh local copy from the file
    /// cache, so the drawing reads the copy and not the original file. If no file cache is
    /// available, the original path is used. A blank path gives NotFound, and a null from Create
    /// gives Error. The timing covers the wait for the lock as well as the creation.
    /// </summary>
    private DrawingCreateStatus CreateNWCDrawingData(
      string dataSource,
      out NavisworksDrawing.NavisworksDrawing drawing)
    {
      DrawingCreateStatus dcs = DrawingCreateStatus.Success;
      NavisworksDrawing.NavisworksDrawing navisworksDrawing = null;
      string filePath = dataSource;
      try
      {
        Stopwatch stopwatch = Stopwatch.StartNew();
        lock (this._NWCDwgCreateLock)
        {
          if (PathUtilities.IsPathRooted(filePath))
          {
            FileCache fileCache = CoordinationModelDBApplication.GetFileCache();
            if (fileCache != null)
              filePath = fileCache.ProvideNewCopy(dataSource);
          }
          if (!string.IsNullOrWhiteSpace(filePath))
          {
            navisworksDrawing = NavisworksDrawing.NavisworksDrawing.Create(filePath);
            dcs = navisworksDrawing != null ? DrawingCreateStatus.Success : DrawingCreateStatus.Error;
          }
          else
            dcs = DrawingCreateStatus.NotFound;
        }
        stopwatch.Stop();
        // Stays Guid.Empty when the source has no entry yet, as on the asynchronous reload path
        // for a newer version's source.
        Guid edtId = Guid.Empty;
        CacheData cacheData;
        if (this._loadedDrawings.TryGetValue(dataSource, out cacheData))
          edtId = cacheData.extDataTypeId;
        this.InstrumentNWCDrawingCreation(edtId, dataSource, dcs, stopwatch.ElapsedMilliseconds);
        // Integer division truncates, so 1500 ms is logged as 1 second.
        CoordinationModelDBApplication.WriteJournalComment(string.Format("BIM360ExternalDataTypeServer: Time to add {0} : {1} seconds.", dataSource, stopwatch.ElapsedMilliseconds / 1000L));
      }
      catch (Exception ex)
      {
        string message = "Exception during svf access: \n" + ex.Message;
        // Only a failure before a drawing exists turns into Error; if the drawing was created and
        // a later logging step threw, the drawing is still returned with Success.
        if (navisworksDrawing == null)
          dcs = DrawingCreateStatus.Error;
        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(message, "John Doe", "2021/07/22");
      }
      drawing = navisworksDrawing;
      return dcs;
    }

    /// <summary>
    /// Sends one analytics record per creation attempt; the elapsed time is truncated to whole
    /// seconds, so 2999 ms is reported as "2 seconds.".
    /// </summary>
    internal void InstrumentNWCDrawingCreation(
      Guid edtId,
      string dataSource,
      DrawingCreateStatus dcs,
      long elapsedMilliseconds)
    {
      Dictionary<string, string> attributes = new Dictionary<string, string>();
      attributes[ADPUtils.GetCoordinationModelAttributeName("DataSource")] = dataSource;
      attributes[ADPUtils.GetCoordinationModelAttributeName("Status")] = dcs.ToString();
      attributes[ADPUtils.GetCoordinationModelAttributeName("Guid")] = edtId.ToString();
      attributes[ADPUtils.GetCoordinationModelAttributeName("ElapsedTime_createNWCDrawing")] = string.Format("{0} seconds.", elapsedMilliseconds / 1000L);
      CoordinationModelADPAnalytics.Instance.CollectADPData("CoordModelTypeDrawingCreated", attributes, true);
    }

    /// <summary>
    /// Uses the setup form of the lookup, so the first draw of a link is what loads its drawing.
    /// Unless the document is saving or synchronising with central, or the view is null, it records
    /// the current camera, clip rectangle and clip planes for this document, instance and view.
    /// Pick, AddObjectSnaps and AdjustLocalPointForMirroring later read that record. It then
    /// renders with the colour overrides stored for the view; when the record is skipped, it
    /// renders with no overrides.
    /// </summary>
    public void Draw(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      DisplayStyle displayStyle,
      ExternalDataType data,
      ElementId instanceId)
    {
      CacheData cacheData = this.GetOrSetupNWCDrawing(data);
      if (cacheData == null || cacheData.drawing == null)
        return;
      Dictionary<ulong, Autodesk.Revit.DB.Color> nodeIdsToColors = null;
      if (RvtDocumentState.GetState(doc) != null && !RvtDocumentState.GetState(doc).DocSaving && !RvtDocumentState.GetState(doc).DocSynchronizingWithCentral && view != null)
      {
        if (cacheData.EDIDocViewObjectColorInfo == null)
          cacheData.EDIDocViewObjectColorInfo = new Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>>();
        Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
        if (!cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
          instanceDrawingInfos = new Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>();
        ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
        if (!instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
          instanceDrawingInfo = new ExternalDataInstanceViewDrawingInfo(instanceId);
        if (instanceDrawingInfo != null)
        {
          // Copies the stored colours so the render works on a snapshot of the dictionary.
          nodeIdsToColors = new Dictionary<ulong, Autodesk.Revit.DB.Color>(instanceDrawingInfo.GetObjectsColoringForDraw(view.Id));
          // The camera and clip data of the current draw pass are copied so the stored record
          // stays valid after this call returns.
          instanceDrawingInfo.AddDrawInfo(view.Id, new DrawInfo()
          {
            camera = new Autodesk.Revit.DB.DirectContext3D.Camera(DrawContext.GetCamera()),
            clipRect = new Autodesk.Revit.DB.Rectangle(DrawContext.GetClipRectangle()),
            clipPlanes = new List<ClipPlane>(DrawContext.GetClipPlanes())
          });
          // Written back because either dictionary may have just been created in this call.
          instanceDrawingInfos[instanceId] = instanceDrawingInfo;
          cacheData.EDIDocViewObjectColorInfo[doc] = instanceDrawingInfos;
        }
      }
      try
      {
        Stopwatch stopwatch = null;
        if (this.DumpPerfInJournal)
          stopwatch = Stopwatch.StartNew();
        // Exceptions are posted as warnings and not rethrown, so a render failure only leaves this
        // model out of the frame.
        cacheData.drawing.RenderScene(displayStyle, nodeIdsToColors);
        if (stopwatch != null)
        {
          stopwatch.Stop();
          CoordinationModelDBApplication.WriteJournalComment(string.Format("BIM360ExternalDataTypeServer: Time to render objects for {0} : {1} seconds.", cacheData.DataSource, stopwatch.ElapsedMilliseconds / 1000L));
        }
      }
      catch (Exception ex)
      {
        string message = "BIM360ExternalDataTypeServer Draw exception: \n" + ex.Message;
        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(message, "John Doe", "2021/07/22");
      }
    }

    /// <summary>
    /// Also uses the setup lookup, so asking for bounds can load the drawing. With no drawing or no
    /// bounding box, it returns an outline whose minimum is (1e20, 1e20, 1e20) and whose maximum is
    /// its negation, an inverted box with min above max on every axis.
    /// </summary>
    public Autodesk.Revit.DB.Outline GetOutline(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data)
    {
      Autodesk.Revit.DB.Outline outline = null;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data);
      if (cacheData != null && cacheData.drawing != null)
        outline = cacheData.drawing.GetBoundingBox();
      if (outline == null)
      {
        XYZ mxyz = new XYZ(1E+20, 1E+20, 1E+20);
        outline = new Autodesk.Revit.DB.Outline(mxyz, -mxyz);
      }
      return outline;
    }

    public string GetName() => this._title;

    public IList<ExternalDataPropertyInfo> GetTypePropertiesNames() => this._propertiesInfo;

    /// <summary>
    /// This method is synchoronous by forced to be synchronous because of the
    /// 'internal' external service API.
    /// </summary>
    public ExternalDataType GetLatestVersion(ElementId handleTypeId, ExternalDataType currData)
    {
      async Task<ExternalDataType> Runner()
      {
        // HACK: force an async block to avoid deadlock
        var latest = await GetLatestVersionAsync(currData);
        return latest;
      }
      // Task.Run starts the work on a pool thread with no captured synchronisation context, so the
      // awaits inside can resume while this thread waits on Result; an exception not caught inside
      // would surface here as an AggregateException.
      var task = Task.Run(Runner);
      var result = task.Result;
      return result;
    }

    /// <summary>
    /// Returns true whenever a newer version was found, even if Revit then refuses the update; the
    /// change check and the analytics record happen only when EndUpdateLinkToLatestVersion
    /// succeeds.
    /// </summary>
    public bool UpdateToLatestVersion(
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId,
      ExternalDataType data)
    {
      bool foundLatestVersion = false;
      ExternalDataType latestVersion = this.GetLatestVersion(handleTypeId, data);
      if (latestVersion != null)
      {
        foundLatestVersion = true;
        bool result = ExternalDataTypeManager.EndUpdateLinkToLatestVersion(doc, handleTypeId, latestVersion);
        if (result)
        {
          if (this.LightboxProxy != null)
            this.LightboxProxy.CheckForChangesAndCommit(doc, handleTypeId, latestVersion);
          Dictionary<string, string> attributesFromExternalDataType = ADPUtils.ExtractAttributesFromExternalDataType(latestVersion, doc);
          CoordinationModelADPAnalytics.Instance.CollectADPData("CoordModelTypeUpdatedToLatestExternalData", attributesFromExternalDataType, false);
        }
      }
      return foundLatestVersion;
    }

    /// <summary>
    /// Starts the reload on a pool thread and returns at once; the task is discarded, so nothing
    /// waits for it or observes its exceptions.
    /// </summary>
    public void RequestUpdateToLatestVersion(
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId,
      ExternalDataType data)
    {
      async Task Runner()
      {
        // HACK: force an async block to avoid deadlock
        await ReloadLatestVersionAndCheckForChangesAsync(data, doc, handleTypeId);
      }
      var _ = Task.Run(Runner);
    }

    /// <summary>
    /// Looks for a newer version and, if one exists, preloads its drawing into the shared cache so
    /// a later GetOrSetupNWCDrawing for that source finds it ready. The change check then runs
    /// against the new data, or against the current data when nothing newer was found.
    /// </summary>
    private async Task ReloadLatestVersionAndCheckForChangesAsync(
      ExternalDataType currData,
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId)
    {
      ExternalDataType newData = await this.GetLatestVersionAsync(currData);
      if (newData == null)
      {
        newData = currData;
      }
      else
      {
        NavisworksDrawing.NavisworksDrawing oldDrawing = this._drawingsDataCache.GetData(newData.DataSource);
        if (oldDrawing == null)
          this.CreateNWCDrawingData(newData.DataSource, out oldDrawing);
        if (oldDrawing != null)
          this._drawingsDataCache.AddData(newData.DataSource, oldDrawing);
      }
      if (this.LightboxProxy != null)
        await this.LightboxProxy.CheckForChangesAsync(doc, handleTypeId, newData);
      else
        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Lightbox proxy is missing. Reload latest graphics will fail !", "John Doe", "2021/08/12");
    }

    /// <summary>
    /// Needs non-blank ProjectId and ItemId properties, which file links created by CreateViewData
    /// lack, so those always get null. It lists the item's versions through the items API, passing
    /// null for every optional argument, and lets CheckVersionsForNewerData choose. Any exception
    /// is posted as a warning and gives null, so callers cannot tell a failure from "no newer
    /// version".
    /// </summary>
    private async Task<ExternalDataType> GetLatestVersionAsync(ExternalDataType currData)
    {
      ExternalDataType newerData = null;
      IDictionary<string, string> currProps = currData.GetPropertiesInformation();
      if (currProps != null)
      {
        string strProject;
        currProps.TryGetValue(LinkProperties.ProjectId.ToString(), out strProject);
        string strItem;
        currProps.TryGetValue(LinkProperties.ItemId.ToString(), out strItem);
        if (!string.IsNullOrWhiteSpace(strProject) && !string.IsNullOrWhiteSpace(strItem))
        {
          try
          {
            IItemsApi itemsApi = ClientServicesProxy.GetClient<IItemsApi>();
            if (itemsApi != null)
            {
              var versionsDyn = await itemsApi.GetItemVersionsAsyncWithHttpInfo(strProject, strItem, null, null, null, null, null, null);
              newerData = await this.CheckVersionsForNewerData(versionsDyn, currData);
            }
            else
              Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Cannot accesss Derivatives Items API !", "John Doe", "2021/07/22");
          }
          catch (Exception ex)
          {
            string message = "BIM360ExternalDataTypeServer exception on GetLatestVersion: \n" + ex.Message;
            Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(message, "John Doe", "2021/07/22");
          }
        }
      }
      return newerData;
    }

    /// <summary>
    /// Walks the listed versions in response order and returns a copy of currData with the same Id,
    /// ServerId and DisplayName but updated version properties and a new DataSource. The copy is
    /// built from the first candidate version whose derivative manifest holds an .svf resource with
    /// the same file name as the current source. Both ViewName and Version must be non-blank;
    /// otherwise, or when nothing matches, the result is null.
    /// </summary>
    private async Task<ExternalDataType> CheckVersionsForNewerData(
      ApiResponse<dynamic> versionsDyn,
      ExternalDataType currData)
    {
      ExternalDataType ret = null;
      if (versionsDyn != null && versionsDyn.Data != null && currData != null)
      {
        DynamicJsonResponse dynamicJsonResponse = (DynamicJsonResponse) versionsDyn.Data;
        IDictionary<string, string> currProps = currData.GetPropertiesInformation();
        Versions versions = dynamicJsonResponse.ToObject<Versions>();
        if (versions != null && currProps != null)
        {
          List<Autodesk.Forge.Model.Version> data = versions.Data;
          string strViewName;
          currProps.TryGetValue(LinkProperties.ViewName.ToString(), out strViewName);
          string strVersion;
          currProps.TryGetValue(LinkProperties.Version.ToString(), out strVersion);
          string strDisplayVersion;
          currProps.TryGetValue(LinkProperties.DisplayVersion.ToString(), out strDisplayVersion);
          if (!string.IsNullOrWhiteSpace(strViewName) && !string.IsNullOrWhiteSpace(strVersion))
          {
            int nCurrVersion = 0;
            // An unparsable Version leaves 0, so every version with a number counts as newer.
            int.TryParse(strVersion, out nCurrVersion);
            foreach (Autodesk.Forge.Model.Version version in data)
            {
              int? nThisVersion = version.Attributes.VersionNumber;
              // The extension data is parsed into a dynamic object; a missing revisionDisplayLabel
              // yields null, so DisplayVersion later falls back to the plain version number.
              dynamic extensionData = JsonConvert.DeserializeObject(version.Attributes.Extension.Data.ToString());
              int? nThisDisplayVersion = extensionData.revisionDisplayLabel;
              // && binds tighter than ||: with an empty stored DisplayVersion every version is a
              // candidate, older ones included; otherwise only numbers above the current one are.
              // With current Version "3" and listed versions 5, 4 and 3, the candidates are 5 and
              // 4, and 5 is tried first.
              if (string.IsNullOrEmpty(strDisplayVersion) || nThisVersion.HasValue && nThisVersion.GetValueOrDefault() > nCurrVersion)
              {
                // The derivative id is the input for the manifest request and also becomes part of
                // the new DataSource.
                string strBase64VersionId = version.Relationships?.Derivatives?.Data?.Id;

                if (!string.IsNullOrWhiteSpace(strBase64VersionId))
                  {
                    IDerivativesApi derivativesApi = ClientServicesProxy.GetClient<IDerivativesApi>();
                    if (derivativesApi != null)
                    {
                      var manifestDyn = await derivativesApi.GetManifestAsyncWithHttpInfo(strBase64VersionId);
                      if (manifestDyn != null)
                      {
                        Derivatives.Manifest manifest = new Derivatives.Manifest(manifestDyn.Data);
                        List<DerivativeResourceInfo> relevantInfo = DerivativeManifestsUtils.FindRelevantResources(manifest);
                        if (relevantInfo != null && relevantInfo.Any())
                        {
                          // The last path segment of the current source, URL-decoded, so
                          // "Level%201.svf" is compared as "Level 1.svf".
                          string fileName = Path.GetFileName(currData.DataSource);
                          fileName = HttpUtility.UrlDecode(fileName);
                          foreach (DerivativeResourceInfo derivativeResourceInfo in relevantInfo)
                          {
                            string extension = Path.GetExtension(derivativeResourceInfo.LocalFileName);
                            string stringToCompare = Path.GetFileName(derivativeResourceInfo.LocalFileName);
                            // Both the extension test and the file name test ignore case.
                            if (string.Compare(extension, ".svf", true) == 0 && string.Compare(stringToCompare, fileName, true) == 0)
                            {
                              Dictionary<string, string> updatedProps = new Dictionary<string, string>(currProps);
                              updatedProps[LinkProperties.Version.ToString()] = nThisVersion.ToString();
                              // Falls back to the numeric version when the revision label is
                              // absent, for example "5".
                              updatedProps[LinkProperties.DisplayVersion.ToString()] = nThisDisplayVersion.HasValue ? nThisDisplayVersion.ToString() : nThisVersion.ToString();
                              updatedProps[LinkProperties.VersionUrn.ToString()] = version.Id;
                              ret = new ExternalDataType(currData.Id, currData.ServerId, updatedProps);
                              ret.DisplayName = currData.DisplayName;
                              // The new source is the model derivative base path, the derivative
                              // id, "/manifest/" and the resource urn; a null base path adds
                              // nothing, because concatenation treats null as empty.
                              ret.DataSource = ForgeAddresses.ModelDerivativeBasePath?.ToString() + strBase64VersionId + "/manifest/" + derivativeResourceInfo.Urn;
                              break;
                            }
                          }
                        }
                      }
                    }
                    else
                    {
                      Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Cannot accesss Derivatives API !", "John Doe", "2021/07/22");
                    }
                  }
              }
              // Stops at the first version that produced a match, even when versions listed later
              // have higher numbers.
              if (ret != null)
                break;
            }
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Reports Unloaded when the link type is not loaded; otherwise Valid, unless the cache entry
    /// recorded NotFound or Error. This is a lookup only, so a missing entry, NotSet or Success all
    /// report Valid.
    /// </summary>
    public ExternalDataTypeStatus GetStatus(
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId,
      ExternalDataType edt)
    {
      bool isLoaded = IsLinkLoaded(doc, handleTypeId);
      ExternalDataTypeStatus externalDataTypeStatus = !isLoaded ? ExternalDataTypeStatus.Unloaded : ExternalDataTypeStatus.Valid;
      if (isLoaded)
      {
        CacheData cacheData = this.GetOrSetupNWCDrawing(edt, false);
        if (cacheData != null)
        {
          switch (cacheData.DrawingStatus)
          {
            case DrawingCreateStatus.NotFound:
              externalDataTypeStatus = ExternalDataTypeStatus.NotFound;
              break;
            case DrawingCreateStatus.Error:
              externalDataTypeStatus = ExternalDataTypeStatus.Invalid;
              break;
          }
        }
      }
      return externalDataTypeStatus;
    }

    /// <summary>
    /// Reads the RVT_LINK_IS_LOADED integer of the link type element; a positive value means
    /// loaded, and an invalid id or a missing element gives false.
    /// </summary>
    public static bool IsLinkLoaded(Autodesk.Revit.DB.Document doc, ElementId handleTypeId)
    {
      bool isLoaded = false;
      if (ElementId.InvalidElementId != handleTypeId)
      {
        Element element = doc.GetElement(handleTypeId);
        if (element != null)
          isLoaded = element.get_Parameter(BuiltInParameter.RVT_LINK_IS_LOADED).AsInteger() > 0;
      }
      return isLoaded;
    }

    public Guid GetServerId() => Id;

    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.ExternalDataTypeService;

    public string GetVendorId() => "Autodesk";

    public string GetDescription() => "Cloud models views links provider";

    /// <summary>
    /// A point pick is a box of zero size at the cursor that carries the caller's tolerance.
    /// </summary>
    public IList<int> PickPoint(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      int xCoord,
      int yCoord,
      double pickEps)
    {
      return this.Pick(doc, view, data, instanceId, xCoord, yCoord, xCoord, yCoord, pickEps);
    }

    /// <summary>
    /// Box picks pass a tolerance of 0, which Pick raises to DOUBLE_EPS.
    /// </summary>
    public IList<int> PickBox(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      int xCoordMin,
      int yCoordMin,
      int xCoordMax,
      int yCoordMax)
    {
      return this.Pick(doc, view, data, instanceId, xCoordMin, yCoordMin, xCoordMax, yCoordMax, 0.0);
    }

    /// <summary>
    /// Lookup only, so nothing is picked before the drawing exists. The tolerance is max(pickEps ×
    /// 0.0001, 1e-9): a pickEps of 5 gives 0.0005, and 0 gives 1e-9. Picking needs the camera that
    /// Draw recorded for this document, view and instance; without it the list is empty. Each hit
    /// id is mapped to an object key, and first-seen ids get a new key. A negative key, which only
    /// appears once keys run out, is dropped.
    /// </summary>
    private IList<int> Pick(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      int xCoordMin,
      int yCoordMin,
      int xCoordMax,
      int yCoordMax,
      double pickEps)
    {
      List<int> objectKeys = new List<int>();
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData != null && cacheData.drawing != null)
      {
        double pickTolerance = Math.Max(pickEps * 0.0001, DOUBLE_EPS);
        DrawInfo drawInfo = cacheData.GetDrawInfo(doc, view, instanceId);
        if (drawInfo != null)
        {
          foreach (ulong lmvId in cacheData.drawing.Pick(drawInfo.camera, drawInfo.clipRect, drawInfo.clipPlanes, xCoordMin, yCoordMin, xCoordMax, yCoordMax, pickTolerance))
          {
            int objectKey = cacheData.getOrAddIdMapping(lmvId);
            if (objectKey >= 0)
              objectKeys.Add(objectKey);
          }
        }
      }
      return objectKeys;
    }

    /// <summary>
    /// Maps the object keys to drawing ids and stores the colour for those ids under the view, or
    /// under InvalidElementId when there is no view. The next Draw of that view applies it. Keys
    /// with no mapping give id 0 and are skipped, and repeated keys collapse into one dictionary
    /// entry. The colour is registered with the drawing only when the stored overrides actually
    /// changed.
    /// </summary>
    public bool OverrideGraphicsColor(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      IList<int> objectKeyIds,
      Autodesk.Revit.DB.Color color)
    {
      bool hasChanged = false;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData == null || cacheData.drawing == null)
        return hasChanged;
      if (objectKeyIds == null || objectKeyIds.Count < 1 || color == null)
        return hasChanged;
      if (cacheData.EDIDocViewObjectColorInfo == null)
        cacheData.EDIDocViewObjectColorInfo = new Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>>();
      Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
      if (!cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
        instanceDrawingInfos = new Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>();
      ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
      if (!instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
        instanceDrawingInfo = new ExternalDataInstanceViewDrawingInfo(instanceId);
      Dictionary<ulong, Autodesk.Revit.DB.Color> nodeIdsToColors = new Dictionary<ulong, Autodesk.Revit.DB.Color>();
      foreach (int objectKeyId in objectKeyIds)
      {
        ulong lmvId;
        if ((lmvId = cacheData.getLmvId(objectKeyId)) > 0UL)
          nodeIdsToColors[lmvId] = color;
      }
      hasChanged = instanceDrawingInfo.AddObjectColors(view != null ? view.Id : ElementId.InvalidElementId, nodeIdsToColors);
      instanceDrawingInfos[instanceId] = instanceDrawingInfo;
      cacheData.EDIDocViewObjectColorInfo[doc] = instanceDrawingInfos;
      if (hasChanged)
        cacheData.drawing.RegisterMaterialColor(color);
      return hasChanged;
    }

    /// <summary>
    /// Lookup only; nothing happens unless overrides were stored for this document and instance.
    /// With no keys, RemoveObjectColors gets null rather than an empty list, so it can tell "no
    /// keys given" from "keys that all failed to map".
    /// </summary>
    public bool ResetGraphicsColorOverride(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      IList<int> objectKeyIds)
    {
      bool hasChanged = false;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData == null || cacheData.drawing == null)
        return hasChanged;
      if (cacheData.EDIDocViewObjectColorInfo == null)
        return hasChanged;
      Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
      if (cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
      {
        ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
        if (instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
        {
          List<ulong> lmvIds;
          if (objectKeyIds != null && objectKeyIds.Count > 0)
          {
            lmvIds = new List<ulong>();
            foreach (int objectKeyId in objectKeyIds)
            {
              ulong lmvId;
              if ((lmvId = cacheData.getLmvId(objectKeyId)) > 0UL)
                lmvIds.Add(lmvId);
            }
          }
          else
            lmvIds = null;
          hasChanged = instanceDrawingInfo.RemoveObjectColors(view?.Id, lmvIds);
        }
      }
      return hasChanged;
    }

    /// <summary>
    /// Selection is stored per instance, not per view. Selecting needs at least one key and
    /// registers the selection colour with the drawing when the set changed. Deselecting with no
    /// keys passes null to RemoveSelectedObjects, in the same way as ResetGraphicsColorOverride.
    /// </summary>
    public bool Selected(
      bool selected,
      Autodesk.Revit.DB.Document doc,
      ExternalDataType data,
      ElementId instanceId,
      IList<int> objectKeyIds)
    {
      bool hasChanged = false;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData == null || cacheData.drawing == null)
        return hasChanged;
      if (selected)
      {
        if (objectKeyIds == null || objectKeyIds.Count < 1)
          return hasChanged;
        if (cacheData.EDIDocViewObjectColorInfo == null)
          cacheData.EDIDocViewObjectColorInfo = new Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>>();
        Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
        if (!cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
          instanceDrawingInfos = new Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>();
        ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
        if (!instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
          instanceDrawingInfo = new ExternalDataInstanceViewDrawingInfo(instanceId);
        HashSet<ulong> lmvIds = new HashSet<ulong>();
        foreach (int objectKeyId in objectKeyIds)
        {
          ulong lmvId;
          if ((lmvId = cacheData.getLmvId(objectKeyId)) > 0UL)
            lmvIds.Add(lmvId);
        }
        hasChanged = instanceDrawingInfo.AddSelectedObjects(lmvIds);
        instanceDrawingInfos[instanceId] = instanceDrawingInfo;
        cacheData.EDIDocViewObjectColorInfo[doc] = instanceDrawingInfos;
        if (hasChanged)
          cacheData.drawing.RegisterMaterialColor(ColorOptions.GetColorOptions().SelectionColor);
      }
      else
      {
        if (cacheData.EDIDocViewObjectColorInfo == null)
          return hasChanged;
        Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
        if (cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
        {
          ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
          if (instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
          {
            HashSet<ulong> lmvIds;
            if (objectKeyIds != null && objectKeyIds.Count > 0)
            {
              lmvIds = new HashSet<ulong>();
              foreach (int objectKeyId in objectKeyIds)
              {
                ulong lmvId;
                if ((lmvId = cacheData.getLmvId(objectKeyId)) > 0UL)
                  lmvIds.Add(lmvId);
              }
            }
            else
              lmvIds = null;
            hasChanged = instanceDrawingInfo.RemoveSelectedObjects(lmvIds);
          }
        }
      }
      return hasChanged;
    }

    /// <summary>
    /// Handles one object at a time and needs a view with a valid id, because preselection is
    /// stored per view. A key with no mapping leaves hasChanged false, and the preselection colour
    /// is registered only on a change.
    /// </summary>
    public bool Preselected(
      bool preselected,
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ExternalDataType data,
      ElementId instanceId,
      int objectKeyId)
    {
      bool hasChanged = false;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData == null || cacheData.drawing == null || view == null || ElementId.InvalidElementId == view.Id)
        return hasChanged;
      if (preselected)
      {
        if (cacheData.EDIDocViewObjectColorInfo == null)
          cacheData.EDIDocViewObjectColorInfo = new Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>>();
        Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
        if (!cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
          instanceDrawingInfos = new Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>();
        ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
        if (!instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
          instanceDrawingInfo = new ExternalDataInstanceViewDrawingInfo(instanceId);
        ulong lmvId = cacheData.getLmvId(objectKeyId);
        if (lmvId > 0UL)
          hasChanged = instanceDrawingInfo.AddPreselectedObject(view.Id, lmvId);
        instanceDrawingInfos[instanceId] = instanceDrawingInfo;
        cacheData.EDIDocViewObjectColorInfo[doc] = instanceDrawingInfos;
        if (hasChanged)
          cacheData.drawing.RegisterMaterialColor(ColorOptions.GetColorOptions().PreselectionColor);
      }
      else
      {
        if (cacheData.EDIDocViewObjectColorInfo == null)
          return hasChanged;
        Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
        if (cacheData.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
        {
          ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
          if (instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
          {
            ulong lmvId = cacheData.getLmvId(objectKeyId);
            if (lmvId > 0UL)
              hasChanged = instanceDrawingInfo.RemovePreselectedObject(view.Id, lmvId);
          }
        }
      }
      return hasChanged;
    }

    /// <summary>
    /// Uses the setup lookup, so it can load the drawing. The parameter list is requested with the
    /// "en-us" locale.
    /// </summary>
    public IList<ExternalDataPropertyInfo> GetAllParameters(ExternalDataType data)
    {
      IList<ExternalDataPropertyInfo> collectedParams = new List<ExternalDataPropertyInfo>();
      CacheData cacheData = this.GetOrSetupNWCDrawing(data);
      if (cacheData != null && cacheData.drawing != null)
      {
        Stopwatch stopwatch = null;
        if (this.DumpPerfInJournal)
          stopwatch = Stopwatch.StartNew();
        cacheData.drawing.GetAllParametersInfo("en-us", Resources.String_NameCategoryTitle, out collectedParams);
        if (stopwatch != null)
        {
          stopwatch.Stop();
          CoordinationModelDBApplication.WriteJournalComment(string.Format("BIM360ExternalDataTypeServer: Time to get {0} parameters information : {1} seconds.", collectedParams?.Count, stopwatch.ElapsedMilliseconds / 1000L));
        }
        if (this.DumpParamsInFile)
        {
          IDictionary<string, string> propertiesInformation = data.GetPropertiesInformation();
          string strItemId;
          propertiesInformation.TryGetValue(LinkProperties.ItemId.ToString(), out strItemId);
          // The dump file name is the SHA-256 of the ItemId as dash-separated hex pairs from
          // BitConverter, so each item gets its own file in the current working directory.
          string hexStr = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(strItemId)));
          string fileName = string.Format("params_{0}.txt", hexStr);
          using (StreamWriter streamWriter = new StreamWriter(fileName))
          {
            foreach (ExternalDataPropertyInfo collectedParam in collectedParams)
              streamWriter.WriteLine(string.Format("[{0}]_[{1}]_[{2}]_[{3}]", collectedParam.CategoryName, collectedParam.KeyName, collectedParam.CategoryDisplayName, collectedParam.DisplayName));
          }
        }
      }
      return collectedParams;
    }

    /// <summary>
    /// An object key with no mapping gives id 0, which is passed to the drawing as it stands.
    /// </summary>
    public IList<ExternalDataPropertyInfo> GetObjectParameters(ExternalDataType data, int objectKey)
    {
      IList<ExternalDataPropertyInfo> collectedParams = new List<ExternalDataPropertyInfo>();
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData != null && cacheData.drawing != null)
      {
        ulong lmvId = cacheData.getLmvId(objectKey);
        cacheData.drawing.GetObjectParametersInfo("en-us", lmvId, Resources.String_NameCategoryTitle, ref collectedParams);
      }
      return collectedParams;
    }

    public string GetParameterValue(
      ExternalDataType data,
      int objectKey,
      string paramCategory,
      string paramInternalName)
    {
      string paramVal = string.Empty;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData != null && cacheData.drawing != null)
      {
        ulong lmvId = cacheData.getLmvId(objectKey);
        paramVal = cacheData.drawing.GetObjectParameterValue(lmvId, paramCategory, paramInternalName);
      }
      return paramVal;
    }

    /// <summary>
    /// Returns the drawing id as a decimal string; a key with no mapping gives "0", and an unloaded
    /// link gives an empty string.
    /// </summary>
    public string GetExternalObjectId(ExternalDataType data, int objectKey)
    {
      string externalObjectId = string.Empty;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData != null && cacheData.drawing != null)
        externalObjectId = cacheData.getLmvId(objectKey).ToString();
      return externalObjectId;
    }

    public string GetExternalObjectOriginalId(ExternalDataType data, int objectKey)
    {
      string objectOriginalId = string.Empty;
      CacheData cacheData = this.GetOrSetupNWCDrawing(data, false);
      if (cacheData != null && cacheData.drawing != null)
      {
        ulong lmvId = cacheData.getLmvId(objectKey);
        objectOriginalId = cacheData.drawing.GetObjectExternalId(lmvId);
      }
      return objectOriginalId;
    }

    /// <summary>
    /// Tries the existing map first; on a miss it maps this one id through UpdateExternalIdsMapping
    /// and looks again. It still returns -1 when the link has no entry or the drawing does not know
    /// the id.
    /// </summary>
    public int GetObjectKey(ExternalDataType data, string originalExternalId)
    {
      int objectKey = -1;
      CacheData drawingData = this.GetOrSetupNWCDrawing(data, false);
      if (drawingData != null)
      {
        objectKey = drawingData.getObjectKey(originalExternalId);
        if (objectKey == -1)
        {
          this.UpdateExternalIdsMapping(data, new List<string>()
          {
            originalExternalId
          });
          objectKey = drawingData.getObjectKey(originalExternalId);
        }
      }
      return objectKey;
    }

    /// <summary>
    /// Maps a batch of external ids in one call to the drawing, after filtering out ids that
    /// already have keys. It uses the setup lookup, so it can load the drawing, and it expects a
    /// non-null id list. Passing the external id to getOrAddIdMapping saves a separate
    /// GetObjectExternalId lookup per object.
    /// </summary>
    public void UpdateExternalIdsMapping(ExternalDataType data, IList<string> externalObjectIds)
    {
      CacheData drawingData = this.GetOrSetupNWCDrawing(data);
      if (drawingData == null || drawingData.drawing == null)
        return;
      IList<string> unmappedIds = externalObjectIds.Where(x => drawingData.getObjectKey(x) == -1).ToList();
      if (unmappedIds.Count <= 0)
        return;
      Stopwatch stopwatch = Stopwatch.StartNew();
      IDictionary<string, ulong> idMapping = new Dictionary<string, ulong>();
      drawingData.drawing.GetExternalIdsMapping(unmappedIds.ToList(), out idMapping);
      foreach (KeyValuePair<string, ulong> keyValuePair in idMapping)
        drawingData.getOrAddIdMapping(keyValuePair.Value, keyValuePair.Key);
      stopwatch.Stop();
      CoordinationModelDBApplication.WriteJournalComment(string.Format("BIM360ExternalDataTypeServer: Time to build id mapping for {0} : {1} seconds.", unmappedIds?.Count, stopwatch.ElapsedMilliseconds / 1000L));
    }

    /// <summary>
    /// Nothing is released on unload; the cached drawing stays until the data is removed, reloaded
    /// or the whole cache is cleared.
    /// </summary>
    public void DataUnloaded(
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId,
      ExternalDataType data)
    {
    }

    /// <summary>
    /// Drops the old cache entry first. If the source is unchanged and UpdateToLatestVersion found
    /// a newer version, newData is not set up here. Otherwise the drawing for newData is created
    /// immediately. UpdateToLatestVersion blocks on network calls, so this method can wait on them.
    /// </summary>
    public void DataReloaded(
      Autodesk.Revit.DB.Document doc,
      ElementId handleTypeId,
      ExternalDataType curData,
      ExternalDataType newData)
    {
      bool sameDataSource = curData.DataSource == newData.DataSource;
      this.RemoveDataFromCache(doc, curData);
      bool setupNewData = true;
      if (sameDataSource && this.UpdateToLatestVersion(doc, handleTypeId, curData))
        setupNewData = false;
      if (!setupNewData)
        return;
      this.GetOrSetupNWCDrawing(newData);
    }

    /// <summary>
    /// For each link type of this server in the opened document, it sends an analytics record with
    /// the current status. If a rooted DataSource was stored with a relative Path, it resolves Path
    /// against the document's location again. When the result differs, as after a project folder
    /// has been moved, the data source and display name are rewritten and pushed back to Revit.
    /// Each link has its own try block, so one failure does not stop the others.
    /// </summary>
    public void UpdateOnDocumentOpened(Autodesk.Revit.DB.Document doc)
    {
      IDictionary<ElementId, ExternalDataType> dataTypeInstances = ExternalDataTypeManager.GetExternalDataTypes(doc, Id);
      foreach (KeyValuePair<ElementId, ExternalDataType> keyValuePair in dataTypeInstances)
      {
        try
        {
          if (keyValuePair.Value != null)
          {
            IDictionary<string, string> propertiesInformation = keyValuePair.Value.GetPropertiesInformation();
            Dictionary<string, string> attributesFromProps = ADPUtils.ExtractAttributesFromExternalDataTypeProps(propertiesInformation, doc);
            // Status comes from the registered server instance found through the service registry,
            // not from this instance.
            ExternalDataTypeStatus status = GetBIM360ExternalDataTypeServer().GetStatus(doc, keyValuePair.Key, keyValuePair.Value);
            attributesFromProps[ADPUtils.GetCoordinationModelAttributeName("Status")] = status.ToString();
            attributesFromProps[ADPUtils.GetCoordinationModelAttributeName("DataSource")] = keyValuePair.Value.DataSource;
            attributesFromProps[ADPUtils.GetCoordinationModelAttributeName("Guid")] = keyValuePair.Value.Id.ToString();
            attributesFromProps[ADPUtils.GetCoordinationModelAttributeName("InstancesCount")] = ExternalDataTypeManager.GetInstancesOfExternalDataType(doc, keyValuePair.Value).Count.ToString();
            CoordinationModelADPAnalytics.Instance.CollectADPData("CoordModelTypeOnDocOpened", attributesFromProps, false);
            if (PathUtilities.IsPathRooted(keyValuePair.Value.DataSource))
            {
              string strPath;
              propertiesInformation.TryGetValue(LinkProperties.Path.ToString(), out strPath);
              if (!string.IsNullOrEmpty(strPath) && !PathUtilities.IsPathRooted(strPath))
              {
                string fullPath = PathUtilities.MakeAbsolutePathFromDocument(doc, strPath);
                if (fullPath != keyValuePair.Value.DataSource)
                {
                  keyValuePair.Value.DataSource = PathUtilities.MakeAbsolutePathFromDocument(doc, strPath);
                  string fileName = Path.GetFileName(keyValuePair.Value.DataSource);
                  keyValuePair.Value.DisplayName = string.Format("{0}/{1}", keyValuePair.Value.DataSource, fileName);
                  ExternalDataTypeManager.UpdateExternalDataTypeForLink(doc, keyValuePair.Key, keyValuePair.Value);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          string message = "Exception during external type update: \n" + ex.Message;
          Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(message, "Alex Poe", "2022/05/18");
        }
      }
    }

    /// <summary>
    /// Treats the source id as a file path, relative or absolute to the document, and builds a new
    /// link type for it under this server's id.
    /// </summary>
    public ExternalDataType CreateExternalDataTypeFromSourceId(
      Autodesk.Revit.DB.Document doc,
      string sourceId)
    {
      ViewData createViewData = CreateViewData(doc, sourceId);
      return CreateExternalDataInstanceFromDataSource(doc, _id, createViewData);
    }

    /// <summary>
    /// Describes a file link: CurrentVersion and LatestVersion are "-1", FolderChain keeps the path
    /// as given, ViewFullUrl holds it made absolute, and PathType follows whether the given path
    /// was rooted. ProjectId, ItemId and Positioning are not set, so version checks never apply to
    /// such links.
    /// </summary>
    public static ViewData CreateViewData(Autodesk.Revit.DB.Document doc, string filePath)
    {
      string path = PathUtilities.MakeAbsolutePathFromDocument(doc, filePath);
      string formattedFileSize = Utilities.GetFormattedFileSize(path);
      ViewData viewData = new ViewData()
      {
        CurrentVersion = "-1",
        LatestVersion = "-1",
        DisplayVersion = "",
        ModelName = Path.GetFileName(filePath),
        ViewName = "",
        FolderChain = filePath,
        ViewFullUrl = path,
        PathType = PathUtilities.IsPathRooted(filePath) ? "Absolute" : "Relative",
        Size = formattedFileSize,
        InstancesCount = 1
      };
      return viewData;
    }

    /// <summary>
    /// Destroys every live drawing and every drawing queued by RemoveDataFromCache, then empties
    /// the entries, the preload map and the queue; a Destroy that throws is posted as a warning and
    /// the loop goes on.
    /// </summary>
    public void RemoveDataCache()
    {
      if (this._loadedDrawings != null)
      {
        foreach (KeyValuePair<string, CacheData> loadedDrawing in this._loadedDrawings)
        {
          CacheData cacheData = loadedDrawing.Value;
          if (cacheData != null && cacheData.drawing != null)
          {
            try
            {
              cacheData.drawing.Destroy();
            }
            catch (Exception ex)
            {
              Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(ex.Message, "Jane Roe", "15-Jun-2022");
            }
            cacheData.drawing = null;
          }
        }
        this._loadedDrawings.Clear();
        this._drawingsDataCache.RemoveAllData();
      }
      if (this._drw2BeDestroyed == null)
        return;
      foreach (NavisworksDrawing.NavisworksDrawing navisworksDrawing in this._drw2BeDestroyed)
      {
        try
        {
          navisworksDrawing.Destroy();
        }
        catch (Exception ex)
        {
          Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(ex.Message, "Jane Roe", "15-Jun-2022");
        }
      }
      this._drw2BeDestroyed.Clear();
    }

    /// <summary>
    /// Needs a ViewFullUrl; without one, or when any step throws, the result is null and the
    /// exception message is written to the journal. Null view fields become empty strings, each
    /// call mints a new Guid, and the display name is "FolderChain/model (view)".
    /// </summary>
    public static ExternalDataType CreateExternalDataInstanceFromDataSource(
      Autodesk.Revit.DB.Document doc,
      Guid serverId,
      ViewData viewData)
    {
      ExternalDataType externalDataType = null;
      if (viewData != null && !string.IsNullOrEmpty(viewData.ViewFullUrl))
      {
        try
        {
          Dictionary<string, string> edtProps = new Dictionary<string, string>()
          {
            {
              LinkProperties.ProjectId.ToString(),
              viewData.ProjectId ?? ""
            },
            {
              LinkProperties.ItemId.ToString(),
              viewData.ItemId ?? ""
            },
            {
              LinkProperties.ModelName.ToString(),
              viewData.ModelName ?? ""
            },
            {
              LinkProperties.ViewName.ToString(),
              viewData.ViewName ?? ""
            },
            {
              LinkProperties.Path.ToString(),
              viewData.FolderChain ?? ""
            },
            {
              LinkProperties.PathType.ToString(),
              viewData.PathType ?? ""
            },
            {
              LinkProperties.Size.ToString(),
              viewData.Size ?? ""
            },
            {
              LinkProperties.Version.ToString(),
              viewData.CurrentVersion ?? ""
            },
            {
              LinkProperties.DisplayVersion.ToString(),
              viewData.DisplayVersion ?? ""
            },
            {
              LinkProperties.VersionUrn.ToString(),
              viewData.VersionUrn ?? ""
            }
          };
          externalDataType = new ExternalDataType(Guid.NewGuid(), serverId, edtProps);
          externalDataType.DataSource = viewData.ViewFullUrl;
          string linkModelName = GetLinkModelNameDisplayString(viewData.ModelName, viewData.ViewName);
          externalDataType.DisplayName = string.Format("{0}/{1}", viewData.FolderChain, linkModelName);
          // A Positioning of 1 selects the transform derived from the active project location;
          // every other value keeps the identity.
          Autodesk.Revit.DB.Transform transform = viewData.Positioning == 1 ? GetProjectPositionTransform(doc) : Autodesk.Revit.DB.Transform.Identity;
          externalDataType.SetInitialTransform(transform);
          Dictionary<string, string> attributesFromProps = ADPUtils.ExtractAttributesFromExternalDataTypeProps(edtProps, doc);
          CoordinationModelADPAnalytics.Instance.CollectADPData("CoordModelInstanceCreated", attributesFromProps, false);
        }
        catch (Exception ex)
        {
          doc.Application.WriteJournalComment("BIM360ExternalDataType: " + ex.Message, true);
          externalDataType = null;
        }
      }
      return externalDataType;
    }

    /// <summary>
    /// The product applies the right-hand factor first: points are shifted by the negated
    /// east-west, north-south and elevation offsets and then rotated by the negated angle about Z.
    /// With an angle of 0 and EastWest 10, a point at the origin maps to (-10, 0, 0).
    /// </summary>
    public static Autodesk.Revit.DB.Transform GetProjectPositionTransform(Autodesk.Revit.DB.Document doc)
    {
      ProjectPosition projectPosition = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
      return Autodesk.Revit.DB.Transform.CreateRotation(XYZ.BasisZ, -projectPosition.Angle) * Autodesk.Revit.DB.Transform.CreateTranslation(new XYZ(-projectPosition.EastWest, -projectPosition.NorthSouth, -projectPosition.Elevation));
    }

    /// <summary>
    /// ("Model.rvt", "3D") gives "Model.rvt (3D)"; a blank view name gives just "Model.rvt".
    /// </summary>
    public static string GetLinkModelNameDisplayString(string modelName, string viewName)
    {
      string linkModelNameDisplayString = modelName;
      if (!string.IsNullOrWhiteSpace(viewName))
        linkModelNameDisplayString = string.Format("{0} ({1})", modelName, viewName);
      return linkModelNameDisplayString;
    }

    /// <summary>
    /// Needs a DirectShape instance whose type is one of these links, a loaded drawing and a camera
    /// that Draw recorded for this view. By default the reference point and view directions are
    /// moved into the drawing's local space and the drawing finds snaps there. When either debug
    /// flag in UseNWCEPickForSnapPoints is set, the recorded camera is used instead. Results are
    /// moved back to model space by the instance's direct-context transform before being appended.
    /// </summary>
    public void AddObjectSnaps(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ElementId instanceId,
      XYZ refPoint,
      ref List<XYZ> snapLines,
      ref List<XYZ> snapPoints)
    {
      DirectShape element = doc.GetElement(instanceId) as DirectShape;
      if (element == null)
        return;
      ExternalDataType externalDataType = ExternalDataTypeManager.GetExternalDataType(doc, element.GetTypeId());
      if (externalDataType == null)
        return;
      CacheData cacheData = this.GetOrSetupNWCDrawing(externalDataType, false);
      if (cacheData == null || cacheData.drawing == null)
        return;
      DrawInfo drawInfo = cacheData.GetDrawInfo(doc, view, instanceId);
      if (drawInfo == null)
        return;
      bool useViewDirections = !UseNWCEPickForSnapPoints();
      Autodesk.Revit.DB.Transform directContextTransform = element.GetDirectContextTransform();
      List<XYZ> snapInputPointLines;
      List<XYZ> snapInputPoints;
      if (useViewDirections)
      {
        Autodesk.Revit.DB.Transform inverse = directContextTransform.Inverse;
        XYZ localRefPoint = inverse.OfPoint(refPoint);
        // The drawing takes a direction pointing into the scene, so the view direction is negated,
        // and, like the up direction, it is carried into local space by the inverse transform.
        XYZ zdir = inverse.OfVector(-view.ViewDirection);
        XYZ ydir = inverse.OfVector(view.UpDirection);
        List<Autodesk.Revit.DB.Plane> planes = new List<Autodesk.Revit.DB.Plane>();
        // Clip planes recorded by Draw are turned into Revit planes for the local-space query.
        foreach (ClipPlane clipPlane in drawInfo.clipPlanes)
          planes.Add(Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(clipPlane.Normal, clipPlane.Origin));
        cacheData.drawing.GetSnaps(localRefPoint, zdir, ydir, planes, out snapInputPointLines, out snapInputPoints);
      }
      else
        cacheData.drawing.GetSnaps(refPoint, drawInfo.camera, drawInfo.clipRect, drawInfo.clipPlanes, out snapInputPointLines, out snapInputPoints);
      int lineCount = snapInputPointLines.Count;
      int pointCount = snapInputPoints.Count;
      // Leaves the caller's lists untouched when nothing was found.
      if (lineCount <= 0 && pointCount <= 0)
        return;
      // Converted in place from drawing space back to model space.
      for (int index = 0; index < lineCount; ++index)
        snapInputPointLines[index] = directContextTransform.OfPoint(snapInputPointLines[index]);
      for (int index = 0; index < pointCount; ++index)
        snapInputPoints[index] = directContextTransform.OfPoint(snapInputPoints[index]);
      if (useViewDirections)
      {
        BoundingBoxXYZ box = null;
        // Only an active crop box of a 3D view filters points; snap lines are never filtered.
        if (view is Autodesk.Revit.DB.View3D && view.CropBoxActive)
          box = view.CropBox;
        foreach (XYZ xyz in snapInputPoints)
        {
          bool isInside = true;
          if (box != null && !box.IsPointInside(xyz))
            isInside = false;
          if (isInside)
            snapPoints.Add(xyz);
        }
        snapLines.AddRange(snapInputPointLines);
      }
      else
      {
        snapLines.AddRange(snapInputPointLines);
        snapPoints.AddRange(snapInputPoints);
      }
    }

    /// <summary>
    /// Only does work when the instance's transform includes a reflection and Draw recorded a
    /// camera for this view; otherwise it returns false with an unchanged copy of the input point.
    /// Otherwise it builds a frame from the recorded camera, with the eye as origin, Y as up, Z as
    /// view direction and X = Z × Y. It then moves the point out of that frame, through the
    /// instance transform and its X-mirrored inverse, and back into the frame.
    /// </summary>
    public bool AdjustLocalPointForMirroring(
      Autodesk.Revit.DB.Document doc,
      Autodesk.Revit.DB.View view,
      ElementId instanceId,
      XYZ inPoint,
      out XYZ adjustedPoint)
    {
      bool adjusted = false;
      adjustedPoint = new XYZ(inPoint.X, inPoint.Y, inPoint.Z);
      DirectShape element = doc.GetElement(instanceId) as DirectShape;
      if (element != null)
      {
        Autodesk.Revit.DB.Transform directContextTransform = element.GetDirectContextTransform();
        if (directContextTransform.HasReflection)
        {
          Autodesk.Revit.DB.DirectContext3D.Camera nwcCamera = null;
          IDictionary<ElementId, ExternalDataType> instances = ExternalDataTypeManager.GetExternalDataTypeInstances(doc, Id);
          ExternalDataType data;
          if (instances.TryGetValue(instanceId, out data))
          {
            // Reads the cache of the registered server instance rather than this one's.
            CacheData cacheData = GetBIM360ExternalDataTypeServer().GetOrSetupNWCDrawing(data, false);
            if (cacheData != null && cacheData.drawing != null)
            {
              DrawInfo drawInfo = cacheData.GetDrawInfo(doc, view, instanceId);
              if (drawInfo != null)
                nwcCamera = drawInfo.camera;
            }
          }
          if (nwcCamera != null)
          {
            Autodesk.Revit.DB.Transform nwcTransform = new Autodesk.Revit.DB.Transform();
            nwcTransform.Origin = nwcCamera.EyePosition;
            nwcTransform.BasisY = nwcCamera.UpDirection;
            nwcTransform.BasisZ = nwcCamera.ViewDirection;
            nwcTransform.BasisX = nwcTransform.BasisZ.CrossProduct(nwcTransform.BasisY);
            Autodesk.Revit.DB.Transform cameraTransform = directContextTransform * nwcTransform;
            Autodesk.Revit.DB.Transform mirroredTransform = new Autodesk.Revit.DB.Transform(directContextTransform);
            // Negating BasisX gives the same transform mirrored in X, so applying its inverse
            // after the real transform undoes the reflection.
            mirroredTransform.BasisX = -mirroredTransform.BasisX;
            adjustedPoint = cameraTransform.Inverse.OfPoint(adjustedPoint);
            adjustedPoint = directContextTransform.OfPoint(adjustedPoint);
            adjustedPoint = mirroredTransform.Inverse.OfPoint(adjustedPoint);
            adjustedPoint = cameraTransform.OfPoint(adjustedPoint);
            adjusted = true;
          }
        }
      }
      return adjusted;
    }

    /// <summary>
    /// Either debug flag switches AddObjectSnaps from local view directions to the recorded camera.
    /// </summary>
    public static bool UseNWCEPickForSnapPoints() => Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("ExternalDataSnapPointsFromPrimitives") || Autodesk.Revit.ApplicationServices.Application.IsDebugModeSet("ExternalDataSnapPointsFromNWCEPickBox");

    /// <summary>
    /// Finds the entry whose source matches ignoring case and opens a drawing straight from its
    /// DataSource, without the file cache copy or the creation lock. The entry's status becomes
    /// Success or Error, and the result is true only on Success. No matching entry posts a warning
    /// and returns false.
    /// </summary>
    public bool ForceReloadCloudLink(string src)
    {
      bool reloaded = false;
      CacheData cacheData = this._loadedDrawings.Where(e => string.Compare(src, e.Value.DataSource, true) == 0).Select(e => e.Value).FirstOrDefault();
      if (cacheData != null)
      {
        cacheData.drawing = NavisworksDrawing.NavisworksDrawing.Create(cacheData.DataSource);
        cacheData.DrawingStatus = cacheData.drawing != null ? DrawingCreateStatus.Success : DrawingCreateStatus.Error;
        reloaded = cacheData.DrawingStatus == DrawingCreateStatus.Success;
      }
      else
        Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn("Why do we try to reload a valid link ?", "John Doe", "2023/04/07");
      return reloaded;
    }

    /// <summary>
    /// Lists sources whose creation ended in Error and whose path is not rooted; NotFound entries
    /// are not listed, and the query runs each time the result is enumerated.
    /// </summary>
    public IEnumerable<string> GetMissingCloudLinks() => this._loadedDrawings.Where(e => e.Value.DrawingStatus == DrawingCreateStatus.Error).Select(e => e.Value.DataSource).Where(e => !PathUtilities.IsPathRooted(e));

    internal void CollectCoordinationModelDocStatistics(Autodesk.Revit.DB.Document doc)
    {
      if (doc == null)
        return;
      CoordinationModelDocStatistics modelDocStatistics = new CoordinationModelDocStatistics(doc);
      modelDocStatistics.ProcessAndSendADPData();
    }

    /// <summary>
    /// Everything kept for one data source: the drawing, its creation status, the draw and colour
    /// state, and three maps linking object keys, drawing ids and external ids. Keys are handed out
    /// from 0 upwards.
    /// </summary>
    private class CacheData
    {
      public Guid extDataTypeId;
      public NavisworksDrawing.NavisworksDrawing drawing;
      /// <summary>
      /// Starts at -1 so the first key is 0; in the default unchecked context the increment after
      /// int.MaxValue wraps to a negative value, which getOrAddIdMapping treats as running out of
      /// keys.
      /// </summary>
      private int nextObjectKey = -1;
      private Dictionary<int, ulong> objKey2objlmvId = new Dictionary<int, ulong>();
      private Dictionary<ulong, int> objLmvId2objKey = new Dictionary<ulong, int>();
      private Dictionary<string, int> objExternalId2objKey = new Dictionary<string, int>();

      public string DataSource { get; set; }

      public DrawingCreateStatus DrawingStatus { get; set; } = DrawingCreateStatus.NotSet;

      /// <summary>
      /// Created non-null, so the null checks in the server only matter if something assigns null.
      /// </summary>
      public Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>> EDIDocViewObjectColorInfo { get; set; } = new Dictionary<Autodesk.Revit.DB.Document, Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo>>();

      public int getNextKey() => ++this.nextObjectKey;

      /// <summary>
      /// Empties all three maps and returns the external ids that were mapped; the key counter is
      /// not reset, so later keys never reuse old numbers.
      /// </summary>
      public IList<string> clearMapping()
      {
        IList<string> externalIds = this.objExternalId2objKey.Keys.ToList();
        this.objKey2objlmvId.Clear();
        this.objLmvId2objKey.Clear();
        this.objExternalId2objKey.Clear();
        return externalIds;
      }

      /// <summary>
      /// Returns 0 for an unknown key; callers treat 0 as "no object".
      /// </summary>
      public ulong getLmvId(int key)
      {
        ulong lmvId = 0;
        this.objKey2objlmvId.TryGetValue(key, out lmvId);
        return lmvId;
      }

      public int getObjectKey(ulong lmvId)
      {
        int objectKey = -1;
        if (!this.objLmvId2objKey.TryGetValue(lmvId, out objectKey))
          objectKey = -1;
        return objectKey;
      }

      /// <summary>
      /// Returns the existing key for a drawing id; otherwise it assigns the next key and records
      /// it in both directions. When no external id is given, it reads one from the drawing, so the
      /// drawing must be set. The external-id map keeps the first key stored for an id.
      /// </summary>
      public int getOrAddIdMapping(ulong lmvId, string externalId = null)
      {
        int objectKey = this.getObjectKey(lmvId);
        if (objectKey < 0)
        {
          objectKey = this.getNextKey();
          if (objectKey >= 0)
          {
            if (!this.objLmvId2objKey.ContainsKey(lmvId))
              this.objLmvId2objKey.Add(lmvId, objectKey);
            if (!this.objKey2objlmvId.ContainsKey(objectKey))
              this.objKey2objlmvId.Add(objectKey, lmvId);
            if (string.IsNullOrEmpty(externalId))
              externalId = this.drawing.GetObjectExternalId(lmvId);
            if (!string.IsNullOrEmpty(externalId) && !this.objExternalId2objKey.ContainsKey(externalId))
              this.objExternalId2objKey.Add(externalId, objectKey);
          }
          else
          {
            string message = "BIM360ExternalDataTypeServer: Maxium number of object keys was reached!";
            Autodesk.Revit.ApplicationServices.Application.PostInHouseDbgWarn(message, "John Doe", "2021/07/22");
          }
        }
        return objectKey;
      }

      /// <summary>
      /// Returns -1 when the external id has not been mapped.
      /// </summary>
      public int getObjectKey(string externalId)
      {
        int objectKey;
        if (!this.objExternalId2objKey.TryGetValue(externalId, out objectKey))
          objectKey = -1;
        return objectKey;
      }

      /// <summary>
      /// Returns null when the document or view is null, the instance id is invalid, or Draw has
      /// not yet recorded anything for that combination.
      /// </summary>
      public DrawInfo GetDrawInfo(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.View view, ElementId instanceId)
      {
        DrawInfo drawInfo = null;
        if (doc == null || view == null || ElementId.InvalidElementId == instanceId)
          return drawInfo;
        if (this.EDIDocViewObjectColorInfo != null)
        {
          Dictionary<ElementId, ExternalDataInstanceViewDrawingInfo> instanceDrawingInfos = null;
          if (this.EDIDocViewObjectColorInfo.TryGetValue(doc, out instanceDrawingInfos))
          {
            ExternalDataInstanceViewDrawingInfo instanceDrawingInfo = null;
            if (instanceDrawingInfos.TryGetValue(instanceId, out instanceDrawingInfo))
              drawInfo = instanceDrawingInfo.GetDrawInfo(view.Id);
          }
        }
        return drawInfo;
      }
    }

    /// <summary>
    /// Lock-protected map from data source to preloaded drawing, written on a pool thread by the
    /// asynchronous reload and read on the caller's thread during setup.
    /// </summary>
    private class NWCDrawingsDataCache
    {
      private readonly object _dataLock = new object();
      private Dictionary<string, NavisworksDrawing.NavisworksDrawing> _mapDataSource2DwgData = new Dictionary<string, NavisworksDrawing.NavisworksDrawing>();

      public void AddData(string dataSrc, NavisworksDrawing.NavisworksDrawing dwgData)
      {
        lock (this._dataLock)
        {
          // The first drawing stored for a source wins; later ones are not kept here.
          if (!this._mapDataSource2DwgData.ContainsKey(dataSrc))
            this._mapDataSource2DwgData.Add(dataSrc, dwgData);
        }
      }

      public NavisworksDrawing.NavisworksDrawing GetData(string dataSrc)
      {
        NavisworksDrawing.NavisworksDrawing dwgData = null;
        lock (this._dataLock)
          this._mapDataSource2DwgData.TryGetValue(dataSrc, out dwgData);
        return dwgData;
      }

      public void RemoveData(string dataSrc)
      {
        lock (this._dataLock)
          this._mapDataSource2DwgData.Remove(dataSrc);
      }

      public void RemoveAllData()
      {
        lock (this._dataLock)
          this._mapDataSource2DwgData.Clear();
      }
    }

    public enum DrawingCreateStatus
    {
      /// <summary>
      /// NotSet means no creation attempt has been made yet, the only state in which
      /// GetOrSetupNWCDrawing creates a drawing.
      /// </summary>
      NotSet = -1,
      Success = 0,
      NotFound = 1,
      Error = 2,
    }

    /// <summary>
    /// Member names, turned into text with ToString, are the keys of the property dictionaries and
    /// the column KeyNames, so renaming a member changes the keys written and read.
    /// </summary>
    public enum LinkProperties
    {
      ModelName,
      ViewName,
      Status,
      Path,
      PathType,
      Size,
      Count,
      Version,
      DisplayVersion,
      VersionUrn,
      ProjectId,
      ItemId,
    }
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.CoordinationModelDB
{

  /// <summary>
  /// Encapsulation of the source file caching logic that uses temporary files.
  /// This class is largely generic and not specific to coordination models or any other use.
  /// </summary>
  /// <remarks>
  /// This class directly reads/writes files (and file attributes), and performs
  /// general filesystem operations such as copying and deleting.
  /// Paths for directory and for cache directory subdirectories are constructed
  /// by concatenation. 
  ///
  /// Source files are copied to a cached location, and the cached copy is the one loaded
  /// into the Direct Context 3D.
  /// This is to prevent locking up the source file which the author may want to work
  /// with (i.e. from an associated model authoring application).
  /// The cached copy is uniquely and most importantly immutable so the 3D display
  /// won't be altered when the source file is altered.
  ///
  /// This design also avoids rewriting in the Coordination Model tools by allowing the
  /// source file to be reloaded in a transaction with a simple method call.
  /// An old 3D display could also be kept if the first revision of the reload proves to be wrong:
  /// the hidden indirection to the cache location also allows us to keep even a bit more history in
  /// the cache.
  ///
  /// The cached copy has a temporary name and file extension: this decision was made to keep
  /// the logging of the 3D Direct Element implementation clean, since they are applied to the
  /// cached copy and the only way to know what source they associate to is to query the Element
  /// handle instance for source file paths via its parameters.
  /// 
  /// </remarks>
  public class FileCache
  {
    //fully qualified or absolute path where the cached directory structure is (or will be) set up
    private string m_cacheLocationPrefix;
    //list of directories below cache location (order matters)
    //where an empty subdirectory name designates a unique random name
    //is generated in the file system
    private List<string> m_subdirectories;
    //the index of the first subdirectory that needs to be created first
    //(zero based index into the list, note an extra tailing slot in
    //cache location exists only if the cache will need a random
    //name subdirectory)
    private int m_firstNewSubdirectory;
    //the path up to but not including the first subdirectory that needs to be created
    //(we could also directly construct this path as we create the directories)
    private string m_fullPathToFirstNewSubdirectory;
    
    //flag either for InitSubdirectories just being called, or the settings
    //to cleanup because there were a lot of links loaded or unloaded.
    private bool m_initializedSubdirectories;
    
    //we store the last subdirectory path so that the full path for copies:
    //is recorded only once (and for one-time use only) by this class  
    //fully qualified or absolute path for the directory that is being used
    //(like a database extension wrapper that is opened when we need to manage the files,
    //and closed when we don't, we never keep a file handle or open this with an
    //ExternalResourceReference more than once, and each open implies a close
    private string m_fullPathToDirectoryForCopies;

    //the cache for which files we've made copies of
    private Dictionary<string, FileCacheEntry> m_cachedFiles;
    //files queued up for deletion
    //as we can defer file deletion as to not delete files that may be
    //loaded in to the display buffer
    private List<Tuple<string, string>> m_filesToDelete; //tuple of path to delete and orig path for diagnostics

    //if set, cached file names keep the source file name after the random prefix
    private bool debugUseRealFileNames;

    /// <summary>
    /// FileCache ctor.
    /// </summary>
    public FileCache()
    {
      // No directory is touched here; the cache does nothing until InitSubdirectories succeeds.
      m_cacheLocationPrefix = null;
      m_subdirectories = null;
      m_fullPathToFirstNewSubdirectory = null;
      m_initializedSubdirectories = false;
      
      m_cachedFiles = new Dictionary<string, FileCacheEntry>();
      m_filesToDelete = new List<Tuple<string, string>>();
    }
    
    
    /// <summary>
    /// Initialize the cache location
    /// </summary>
    /// <param name="cacheLocationFirstPart">the cache location path first part</param>
    /// <param name="subdirectoryList">list of subdirectories to create in order</param>
    /// <param name="pickExtraSubdirectory">
    /// if extra means the list will have a newly created subdirectory
    /// tacked on, suitably randomized to not cause name collisions: this will reflect in: fullPathToDirectoryForCopies
    /// </param>
    /// <returns>true if the full path is ready for copying files to</returns>
    /// <remarks>
    /// This function returns early but after recording the state of the cache location
    /// if it can be detected that InitSubdirectories was already called and the directory checked out (note
    /// these settings will also be reset if EmptyCache is called with reset true)
    /// </remarks>
    public bool InitSubdirectories(string cacheLocationFirstPart, List<string> subdirectoryList, 
      bool pickExtraSubdirectory)
    {
      // A second call returns before reading any argument, so a different location or list is
      // ignored until EmptyCache(true) clears this flag.
      if (m_initializedSubdirectories)
      {
        return true;
      }
      
      // Trailing separators are trimmed so the separator appended per subdirectory below is not
      // doubled.
      m_cacheLocationPrefix = cacheLocationFirstPart.TrimEnd(new char[] { Path.DirectorySeparatorChar });

      // Copied so adding the random subdirectory does not change the caller's list.
      m_subdirectories = new List<string>(subdirectoryList);
      m_fullPathToFirstNewSubdirectory = null;

      m_firstNewSubdirectory = 0;

      StringBuilder builder = new StringBuilder();

      try
      {
        builder.Append(m_cacheLocationPrefix);

        foreach (string subdirectory in subdirectoryList)
        {
          //check if it exists to avoid an exception and not overwrite
          builder.Append(Path.DirectorySeparatorChar);
          builder.Append(subdirectory);
          // A missing directory makes every deeper path missing too, so existing entries always
          // form a leading run and the count ends at the index of the first missing one. Example:
          // prefix C:\cache, list a, b, only a present gives index 1 and first new path
          // C:\cache\a\b.
          if (Directory.Exists(builder.ToString()))
          {
            //skip just below the directory so we don't overwrite files
            m_firstNewSubdirectory++;
          }
          else if (m_fullPathToFirstNewSubdirectory == null)
          {
            // This path includes the first missing subdirectory itself; cleanupDirectoriesHelper
            // pairs it with m_firstNewSubdirectory.
            m_fullPathToFirstNewSubdirectory = builder.ToString();
          }
        }
        // Without a random subdirectory this is the final copy directory; with one, it is the
        // parent the random name must be unique in.
        m_fullPathToDirectoryForCopies = builder.ToString();

        if (pickExtraSubdirectory)
        {
          String nextSubdirectory = getNewDirectoryName(m_fullPathToDirectoryForCopies);

          if (nextSubdirectory == null)
          {
            // No directory has been created yet and the flag stays false, so a later call starts
            // over.
            return false; //lets not make a mess
          }
          
          m_subdirectories.Add(nextSubdirectory);
          

          builder.Append(Path.DirectorySeparatorChar);
          builder.Append(nextSubdirectory);

          // Reached when every listed subdirectory already existed; the random one is then the
          // only new directory and cleanup starts there.
          if (m_fullPathToFirstNewSubdirectory == null)
          {
            m_fullPathToFirstNewSubdirectory = builder.ToString();
          }
          
          m_fullPathToDirectoryForCopies = builder.ToString();
          
        }
        
        //create any needed subdirectories (if we didn't pick a unique extra subdirectory)
        //or if that subdirectory already existed.
        Directory.CreateDirectory(m_fullPathToDirectoryForCopies);
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        String ioExceptionMessage = ioex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: I/O exception when setting up cache location: " +
            m_fullPathToDirectoryForCopies);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            ioExceptionMessage);
        return false;
      }
      catch(Exception ex)
      {
        String exceptionMessage = ex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when setting up cache location: " +
            m_fullPathToDirectoryForCopies);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            exceptionMessage);
        return false;
      }
      
      // Set only after the directories exist. ProvideCopy, DeleteCopy, ReloadCopy and EmptyCache
      // do nothing until then.
      m_initializedSubdirectories = true;
      CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: cache location: " + m_fullPathToDirectoryForCopies);

      return true;
    }

    /// <summary>
    /// Provide a full path to a copy of the file (inserting the copy in the cache if needed).
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists or will be created in the cache</param>
    /// <param name="fullPathOfCopy">The copy of the input file</param>
    /// <param name="modified">
    /// The modified time filesystem information of the input file.
    /// The same information that will be returned if the file was cached.</param>
    /// <param name="fileSizeBytes">
    /// The size of the input file in bytes less than or equal to a 2GB quantity.
    /// The same size that will be returned if the file was cached.
    /// </param>
    /// <returns>if true then a new cached copy was made because the file wasn't in the cache already</returns>
    public bool ProvideCopy(String fullPath, out String fullPathOfCopy, ref DateTime modified, ref long fileSizeBytes)
    {
      fullPathOfCopy = null;

      if (!m_initializedSubdirectories)
      {
        return false;
      }

      FileCacheEntry entry = null;
      // Keys are compared as exact, case-sensitive strings, so two spellings of one path get two
      // copies. A hit does not look at the source again: the stored time and size are returned
      // even if the source has changed.
      if (m_cachedFiles.TryGetValue(fullPath, out entry))
      {
        fullPathOfCopy = Path.Combine(m_fullPathToDirectoryForCopies, entry.fileName);

        modified = entry.modified;
        fileSizeBytes = entry.fileSizeBytes;
        // False is returned both for a hit and for a failure; only a null fullPathOfCopy tells
        // them apart.
        return false;
      }

      // modified and fileSizeBytes change only when the copy succeeds.
      fullPathOfCopy = makeNewCopy(fullPath, ref modified, ref fileSizeBytes);

      return fullPathOfCopy != null;
    }

    /// <summary>
    /// Invalidates the cache for the given fullPath and returns a copy of the file as if that file
    /// was never cached.
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists or will be created in the cache</param>
    /// <returns>if not null, then a new cached copy for the file that was not cached before</returns>
    public String ProvideNewCopy(String fullPath)
    {
      String fullPathOfCopy;
      // Placeholders only; the time and size obtained are not returned to the caller.
      DateTime modified = DateTime.Now;
      long fileSizeBytes = 0;

      // A false result means the path was already cached, the copy failed, or the cache is not
      // initialized. Only the cached case gets a new copy below.
      if (!ProvideCopy(fullPath, out fullPathOfCopy, ref modified, ref fileSizeBytes))
      {
        // A null updated path recopies the same source under a new random name, keeping the entry
        // under the key fullPath.
        if (ReloadCopy(fullPath, null, out fullPathOfCopy, ref modified, ref fileSizeBytes)) //self-compare
        {
          // The reload only queued the old copy for deletion. This deletes it now, together with
          // everything queued earlier by other ReloadCopy calls.
          ReloadFinishDeleting(); 
        }
        else if(fullPathOfCopy == null)
        {
          DeleteCopy(fullPath);
        }
      }

      return fullPathOfCopy;
    }

    /// <summary>
    /// Attempt to delete a file copy in the cache to free up disk space, subject to operating system delete policies.
    /// </summary>
    /// <param name="fullPath">The full source file path</param>
    public void DeleteCopy(String fullPath)
    {
      if (!m_initializedSubdirectories)
      {
        return;
      }

      FileCacheEntry entry = null;
      if (m_cachedFiles.TryGetValue(fullPath, out entry))
      {
        String fullFilePath = Path.Combine(m_fullPathToDirectoryForCopies, entry.fileName);
        // A failed delete is only logged; the entry is removed regardless, so that file is no
        // longer tracked.
        deleteFile(fullFilePath, fullPath);
        m_cachedFiles.Remove(fullPath);
      }
    }

    /// <summary>
    /// Cleanup the cache data structure, attempting to delete the copied files from the cache
    /// using standard, subject to policies of the operating system.
    /// </summary>
    /// <param name="reset">if true, the root directory will be deleted as well</param>
    public void EmptyCache(bool reset)
    {
      if (!m_initializedSubdirectories)
      {
        return;
      }

      // Nothing is removed from the dictionary inside the loop; it is cleared afterwards, so the
      // enumeration stays valid.
      foreach (String origFullPath in m_cachedFiles.Keys)
      {
        FileCacheEntry entry = null;
        if (m_cachedFiles.TryGetValue(origFullPath, out entry))
        {
          String fullFilePath = Path.Combine(m_fullPathToDirectoryForCopies, entry.fileName);
          deleteFile(fullFilePath, origFullPath + " (emptying cache)");
        }
      }

      m_cachedFiles.Clear();
      // Deferred deletions are flushed too, so nothing from this cache stays queued.
      ReloadFinishDeleting();

      if (reset)
      {
        try
        {
          // Only directories this instance created are removed, and only if empty; pre-existing
          // ones and the prefix stay. Failures are logged and the state below is reset anyway.
          cleanupDirectoriesHelper(m_firstNewSubdirectory, m_fullPathToFirstNewSubdirectory);
        }
        catch (Autodesk.Revit.Exceptions.IOException ioex)
        {
          String ioExceptionMessage = ioex.Message;
          CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: I/O exception when cleaning up cache directories.");
          CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
              ioExceptionMessage);
        }
        catch (Exception ex)
        {
          String exceptionMessage = ex.Message;
          CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when cleaning up cache directories.");
          CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
              exceptionMessage);
        }

        //revert to before InitSubdirectories call settings
        m_subdirectories = null;
        m_fullPathToFirstNewSubdirectory = null;
        // With the flag cleared, InitSubdirectories runs in full again and may pick a new random
        // subdirectory.
        m_initializedSubdirectories = false;
        m_cacheLocationPrefix = null;
      }
    }

    /// <summary>
    /// Updates a cached file copy and provides a full path to a new copy (while deleting the old copy if needed).
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists or will be created in the cache</param>
    /// <param name="fullUpdatedPath">The full source file path of the updated source file that should replace fullPath as source</param>
    /// <param name="fullPathOfCopy">The copy of the input file</param>
    /// <param name="modified">
    /// The modified time filesystem information of the input file.
    /// The same information that can be used to check if there were changes to the source file that warrant
    /// updating the cache.</param>
    /// <param name="fileSizeBytes">
    /// The size of the input file in bytes less than or equal to a 2GB quantity.
    /// The same size that will be returned if the file was cached.
    /// </param>
    /// <returns>if true then a new cached copy was productively made needed because fullUpdatedPath differs from
    /// what is in the cache for fullPath</returns>
    public bool ReloadCopy(String fullPath, String fullUpdatedPath, out String fullPathOfCopy, ref DateTime modified, ref long fileSizeBytes)
    {
      fullPathOfCopy = null;
      if (!m_initializedSubdirectories)
      {
        return false;
      }

      FileCacheEntry entry = null;
      if (!m_cachedFiles.TryGetValue(fullPath, out entry))
      {
        return false;
      }
      
      // No time or size comparison is made here; any readable source produces a new copy,
      // including the self-compare case.
      bool isSelfCompare = fullUpdatedPath == null;
      if (isSelfCompare)
      {
        fullUpdatedPath = fullPath;
      }

      Tuple<DateTime, long> fileInfo = getFileInfo(fullUpdatedPath);
      if (fileInfo == null)
      {
        return false;
      }

      // The entry stays under the key fullPath even when its content now comes from
      // fullUpdatedPath; ChangeKey re-keys it.
      String updatedFullPathOfCopy = updateCopy(fullPath, entry, fullUpdatedPath, fileInfo.Item1, fileInfo.Item2);
      if (updatedFullPathOfCopy == null)
      {
        return false;
      }

      fullPathOfCopy = updatedFullPathOfCopy;
      modified = fileInfo.Item1;
      fileSizeBytes = fileInfo.Item2;
      return true;
    }
    
    public String ReloadCopyRevert(String fullPath)
    {
      FileCacheEntry entry = null;
      m_cachedFiles.TryGetValue(fullPath, out entry);
      
      return null;
    }
    
    
    /// <summary>
    /// Finish deleting files queued up to delete after all the display buffers are updated
    /// and no longer in need of the older display buffers (use with ReloadCopy and ProvideCopy)
    /// </summary>
    public void ReloadFinishDeleting()
    {
      // Call only once no display buffer uses the old copies. A failed delete is logged and the
      // path leaves the queue without a retry.
      foreach (var fileTuple in m_filesToDelete)
      {
        deleteFile(fileTuple.Item1, fileTuple.Item2);
      }
      m_filesToDelete.Clear();
    }
    
    
    /// <summary>
    /// Change one key to another in the cache without modifying the cache location
    /// (and desynchronizing the data stored in the entry).
    /// </summary>
    /// <param name="key">key for existing entry</param>
    /// <param name="replacementKey">any new key that should refer to the same cache location for a file</param>
    /// <returns>true if the replacement key was new, and the old key existed in the cache and the old key's entry was atomically replaced</returns>
    public bool ChangeKey(String key, String replacementKey)
    {
      if (key == null || replacementKey == null) return false;

      //if the replacement key is already in the cache then we can't update the key of the current cache entry
      if (m_cachedFiles.ContainsKey(replacementKey))
      {
        return false;
      }
      
      //if not in the cache then don't modify the cache either
      FileCacheEntry entry = null;
      if (m_cachedFiles.TryGetValue(key, out entry))
      {
        m_cachedFiles.Remove(key);
        // Only the key changes: the cached file name, time and size stay, and nothing on disk is
        // touched.
        m_cachedFiles.Add(replacementKey, entry);
        return true;
      }

      return false;
    }
    
    
    /// <summary>
    /// Internal logic to make an inmutable copy of a file and add it to the cache.
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists or will be created in the cache</param>
    /// <param name="modified">
    /// The modified time filesystem information of the input file.
    /// The same information that will be returned if the file was cached.</param>
    /// <param name="fileSizeBytes">
    /// The size of the input file in bytes less than or equal to a 2GB quantity.
    /// The same size that will be returned if the file was cached.</param>
    /// <remarks>
    /// Might not be the best design to resolve querying source file info before calling makeNewCopy,
    /// since we can pass it down here.
    /// </remarks>
    private String makeNewCopy(String fullPath, ref DateTime modified, ref long fileSizeBytes)
    {
      Tuple<DateTime, long> fileInfo = getFileInfo(fullPath);
      if (fileInfo != null)
      {
        String result = makeNewCopy(fullPath, fileInfo.Item1, fileInfo.Item2);
        if (result != null)
        {
          modified = fileInfo.Item1;
          fileSizeBytes = fileInfo.Item2;
        }
        return result;
      }
      return null;
    }

    /// <summary>
    /// Internal logic to make an inmutable copy of a file and add it to the cache.
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists or will be created in the cache</param>
    /// <param name="modified">The existing modified time of the source file.</param>
    /// <param name="sizeBytes">The size of the file in bytes.</param>
    private String makeNewCopy(String fullPath, DateTime modified, long sizeBytes)
    {
      String fileName = getNewFileName(fullPath, m_fullPathToDirectoryForCopies);
      if (fileName == null)
      {
        return null;
      }

      String fullCachePath = Path.Combine(m_fullPathToDirectoryForCopies, fileName);
      // File.Copy without an overwrite flag throws if the name was taken after the existence
      // check. The copy then fails instead of replacing another cached file.
      if (!copyFile(fullPath, fullCachePath))
      {
        return null;
      }

      FileCacheEntry entry = new FileCacheEntry(fileName, modified, sizeBytes);

      // Indexer assignment would replace an existing entry without deleting its file; ProvideCopy
      // only reaches this after a lookup miss.
      m_cachedFiles[fullPath] = entry;

      return fullCachePath;
    }

    /// <summary>
    /// Internal logic to update a cached file with the newer copy and delete the older copy.
    /// </summary>
    /// <param name="fullPath">The full source file path where an immutable copy exists in the cache</param>
    /// <param name="entry">The cache entry</param>
    /// <param name="fullUpdatedPath">The full source file path of the updated file copy</param>
    /// <param name="updatedModified">
    /// The modified time filesystem information of the input file.
    /// </param>
    /// <param name="updatedSizeBytes">
    /// The size of the input file in bytes less than or equal to a 2GB quantity.
    /// </param>
    private String updateCopy(String fullPath, FileCacheEntry entry, String fullUpdatedPath, DateTime updatedModified, long updatedSizeBytes)
    {
      String fileName = getNewFileName(fullUpdatedPath, m_fullPathToDirectoryForCopies);
      if (fileName == null)
      {
        return null;
      }

      String fullCachePath = Path.Combine(m_fullPathToDirectoryForCopies, fileName);
      // The new copy is made first, so on failure the entry and the old copy are untouched and the
      // display keeps its file.
      if (!copyFile(fullUpdatedPath, fullCachePath))
      {
        return null;
      }

      String fullFilePath = Path.Combine(m_fullPathToDirectoryForCopies, entry.fileName);
      // Deferred, because the old copy may still be loaded in a display buffer. It is deleted by
      // ReloadFinishDeleting or EmptyCache.
      deleteFile(fullFilePath, fullPath, false);

      // The dictionary holds this same object, so mutating it in place updates the cache without a
      // re-insert.
      entry.fileName = fileName;
      entry.modified = updatedModified;
      entry.fileSizeBytes = updatedSizeBytes;

      return fullCachePath;
    }

    /// <summary>
    /// Helper function to cleanup a directory and subdirectories thereof (without verifying if it is the cache
    /// directory or not -- DO NOT RUN ON THE COORDINATION TEMPLATE DIRECTORY TOP LEVEL)
    /// Delete as much as possible from the directory specified.
    /// </summary>
    /// <param name="pathToDirectory">must be an absolute or fully qualified path</param>
    public static bool CleanDirectory(String pathToDirectory)
    {
      DirectoryInfo directory = null;
      try
      {
        if (!Directory.Exists(pathToDirectory))
        {
          // A missing directory counts as already clean.
          return true;
        }
        directory = new DirectoryInfo(pathToDirectory);
      }
      catch (Exception ex)
      {
        String exceptionMessage = ex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when cleaning: " +
            pathToDirectory);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            exceptionMessage);
        return false;
      }
      
      bool anyerrors = false;
      foreach (FileInfo file in directory.GetFiles())
      {
        try
        {
          FileAttributes attributes = file.Attributes;
          // Deleting a read-only file throws, so the flag is cleared first.
          if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
          {
            file.Attributes = attributes & ~FileAttributes.ReadOnly;
          }
          
          file.Delete();
        }
        catch (Autodesk.Revit.Exceptions.IOException ioex)
        {
          CoordinationModelDBApplication.WriteJournalComment("IOException: " + ioex.Message);
          anyerrors = true;
        }
        catch (Exception ex)
        {
          CoordinationModelDBApplication.WriteJournalComment("Exception: " + ex.Message);
          anyerrors = true;
        }
      }
      
      // Files first, then subdirectories recursively, so this directory is as empty as possible
      // before its own delete. An error below makes the result false but does not stop the rest.
      foreach (DirectoryInfo subdirectory in directory.GetDirectories())
      {
        anyerrors = !CleanDirectory(subdirectory.FullName) || anyerrors;
      }

      //this will probably always fail saying that the directory is not empty,
      //since the remaining files in that directory were locked by the OS and skipped above
      try//delete the directory too (will be empty except for random chance only files)
      {
        FileAttributes attributes = directory.Attributes;
        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          directory.Attributes = attributes & ~FileAttributes.ReadOnly;
        }
          
        // Non-recursive delete; it throws if anything remains inside.
        directory.Delete();
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        CoordinationModelDBApplication.WriteJournalComment("IOException: " + ioex.Message);
        anyerrors = true;
      }
      catch (Exception ex)
      {
        CoordinationModelDBApplication.WriteJournalComment("Exception: " + ex.Message);
        anyerrors = true;
      }

      return !anyerrors;
    }

    /// <summary>
    /// Copy a file to a new location in the file system (if overwriting, must be to a file path
    /// that is distinct from the original file path).
    /// </summary>
    /// <param name="fullPathFrom">The source path.  It must exist and it is overwritten if it exists.</param>
    /// <param name="fullPathTo">the exdlicit destination path</param>
    /// <returns>success status</returns>
    private bool copyFile(String fullPathFrom, String fullPathTo)
    {
      try
      {
        // With no overwrite argument an existing destination throws and false is returned, so a
        // cached copy is never replaced in place.
        File.Copy(fullPathFrom, fullPathTo);
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        String ioExceptionMessage = ioex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: I/O exception when copying file: " +
              fullPathFrom);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            ioExceptionMessage);
        return false;
      }
      catch (Exception ex)
      {
        String exceptionMessage = ex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when copying file: " + 
            fullPathFrom);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            exceptionMessage);
        return false;
      }
      
      return true;
    }
    
    /// <summary>
    /// Delete a file attempting to clear any read only attributes first.
    /// </summary>
    /// <param name="fullPath">a file path to an existing file</param>
    /// <param name="origFullPathForMessage">the original file path that owns the copy that is being deleted: for diagnostics only</param>
    /// <param name="now">should we delete right now or later after no external files are using the caches</param>
    private void deleteFile(String fullPath, String origFullPathForMessage, bool now = true)
    {
      if (!now)
      {
        // Queued paths are deleted only by ReloadFinishDeleting or EmptyCache. "(deferred)" is
        // appended to the diagnostic name with no space.
        m_filesToDelete.Add(new Tuple<string, string>(fullPath, origFullPathForMessage + "(deferred)"));
        return;
      }

      try
      {
        // File.Delete refuses read-only files, so the flag is cleared first.
        FileAttributes attributes = File.GetAttributes(fullPath);
        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
          File.SetAttributes(fullPath, attributes & ~FileAttributes.ReadOnly);
        }
          
        File.Delete(fullPath);
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        String ioExceptionMessage = ioex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: I/O exception when deleting copy of file: " +
              origFullPathForMessage);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            ioExceptionMessage);
      }
      catch (Exception ex)
      {
        String exceptionMessage = ex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when deleting copy of file: " + 
            origFullPathForMessage);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            exceptionMessage);
      }
      
    }

    /// <summary>
    /// Attempts to acquire the time and size information for a particular file using the fully qualified
    /// path to contextualize the specified file.
    /// </summary>
    /// <param name="fullPath">fully qualified path for the file for which the size and time information are wanted as a string</param>
    /// <returns>the time and size information if successful, otherwise null</returns>
    /// <remarks>
    /// This method currently does not check if the file is server quality, reachable.  It will return information
    /// even if no content could be read.  That should be contextualized by the caller.
    /// </remarks>
    private Tuple<DateTime, long> getFileInfo(String fullPath)
    {
      try
      {
        FileInfo finfo = new FileInfo(fullPath);
        // FileInfo.Length throws for a missing file, so a missing source ends in a catch and null.
        // LastWriteTime is local time.
        return new Tuple<DateTime, long>(finfo.LastWriteTime, finfo.Length);
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        String ioExceptionMessage = ioex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: I/O exception when accessing file: " +
            fullPath);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
              ioExceptionMessage);
      }
      catch (Exception ex)
      {
        String exceptionMessage = ex.Message;
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: unexpected exception when accessing file: " + 
            fullPath);
        CoordinationModelDBApplication.WriteJournalComment("CoordinationModel FileCache: exception message: " +
            exceptionMessage);
      }
      return null;
    }

    /// <summary>
    /// Provides a new, fairly unique file system name in a distinct directory.
    /// </summary>
    /// <param name="fullPath">the source file path</param>
    /// <param name="destinationDir">the directory the name must be unique in</param>
    /// <returns>a unique name (or one assumed to be unique, only if no method exceptions are thrown)</returns>
    private String getNewFileName(String fullPath, String destinationDir)
    {
      // Up to 10 random names are tried; null is returned if all of them already exist.
      int tries = 10;
      String suffix = Path.GetFileName(fullPath);
      String extension = Path.GetExtension(fullPath);
      try
      {
        //40 bits of whatever entropy Path.GetRandomFileName contains: it is crypto safe: 
        while (tries > 0)
        {
          tries--;
          String cachedFilePrefix = Path.GetRandomFileName();
          String cachedFileName = null;
          if (debugUseRealFileNames)
          {
            // Example: random abcdefgh.ijk and source model.nwc give abcdefghmodel.nwc.
            cachedFileName = Path.GetFileNameWithoutExtension(cachedFilePrefix) + suffix;
          }
          else
          {
            // Same example gives abcdefgh.nwc: the source extension is kept, the source name is
            // not.
            cachedFileName = Path.ChangeExtension(cachedFilePrefix, extension);
          }
          if (!File.Exists(Path.Combine(destinationDir, cachedFileName)))
          {
            return cachedFileName;
          }
        }
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        CoordinationModelDBApplication.WriteJournalComment("IOException: " + ioex.Message);
      }
      return null;
    }

    /// <summary>
    /// Helper method to create a randomly named subdirectory in some parent directory.
    /// </summary>
    /// <param name="fullPathParent">the parent directory of the new subdirectory</param>
    /// <returns>the new randomly named sub directory name</returns>
    private static String getNewDirectoryName(String fullPathParent)
    {
      // Up to 10 tries; a null result makes InitSubdirectories return false.
      int tries = 10;
      try
      {
        //40 bits of whatever entropy Path.GetRandomFileName contains: it is crypto safe: 
        while (tries > 0)
        {
          tries--;
          // The random extension is dropped, leaving an eight-character name such as abcdefgh.
          String cacheDirectoryPrefix = Path.GetFileNameWithoutExtension(Path.GetRandomFileName());
          if (!Directory.Exists(Path.Combine(fullPathParent, cacheDirectoryPrefix)))
          {
            return cacheDirectoryPrefix;
          }
        }
      }
      catch (Autodesk.Revit.Exceptions.IOException ioex)
      {
        CoordinationModelDBApplication.WriteJournalComment("IOException: " + ioex.Message);
      }
      return null;
    }

    
    /// <summary>
    /// Helper function to cleanup the first depth new directories added during setup, which will all be initially empty.
    /// These will be cleanup out initially or after refactoring, and subsequent recursive depth levels cleanup out as we pop the stack.
    /// </summary>
    /// <param name="current">the current recursive level, as the directories are cleaned the level should increment and the path should get sorted in order</param>
    /// <param name="currentpath">
    /// the path at the given recursive level, which is the parent of the next directory level, who is removed after the
    /// parent was verified to exist
    /// </param>
    /// <returns>true if the current directory can be removed, which means we already cleanup out the subsequent directories below it
    /// and the directory is now empty</returns>
    private bool cleanupDirectoriesHelper(int current, String currentpath)
    {
      // Index and path advance together: current names m_subdirectories[current] and currentpath
      // ends in that name. Starting at m_firstNewSubdirectory means directories that existed
      // before InitSubdirectories are never visited. A null start path, meaning nothing was
      // created, returns false at once.
      if (current > (m_subdirectories.Count - 1) || currentpath == null)
      {
        return false;
      }
      else if (current == (m_subdirectories.Count - 1))//end of recursion
      {
        if (Directory.GetFiles(currentpath).Length == 0 &&
            Directory.GetDirectories(currentpath).Length == 0)
        {
          Directory.Delete(currentpath);
          return true;
        }
        else
        {
          return false;
        }
      }
      
      //we're not at the end of the recursion yet, keep tail calling upward
      
      bool cleanup = cleanupDirectoriesHelper(current + 1, Path.Combine(currentpath, m_subdirectories[current + 1]));
      if (cleanup &&
          Directory.GetFiles(currentpath).Length == 0 &&
          Directory.GetDirectories(currentpath).Length == 0)
      {
        Directory.Delete(currentpath);
        return true;
      }
      else
      {
        return false;
      }
      
    }
    
    /// <summary>
    /// A cache entry to provide the minimal bookkeeping we want to store.
    /// </summary>
    private class FileCacheEntry
    {
      /// <summary>
      /// Name only, relative to m_fullPathToDirectoryForCopies; full paths are rebuilt with
      /// Path.Combine at each use.
      /// </summary>
      public String fileName;
      public DateTime modified;
      public long fileSizeBytes;
      
      public FileCacheEntry(String name, DateTime lastWriteTime, long sizeBytes)
      {
        fileName = name;
        modified = lastWriteTime;
        fileSizeBytes = sizeBytes;
      }
      
      public override string ToString()
      {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(fileName);
        sb.AppendLine(modified.ToString());
        sb.AppendLine(fileSizeBytes.ToString());
        return sb.ToString();
      }
    }
    
  }

}

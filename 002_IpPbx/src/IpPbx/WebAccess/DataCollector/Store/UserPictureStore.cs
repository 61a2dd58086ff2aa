/*
 * Keeps two lookup tables of user pictures: PBX pictures keyed by site and user id, and custom
 * pictures keyed by a normalised form of their file name. Lookups try the PBX table first and fall
 * back to the custom table by normalising the username the same way. Adding a key that already
 * exists keeps the first entry and only traces a warning. Every public add, get and clear method
 * traces and swallows exceptions rather than throwing them.
 */
using System;
using System.Diagnostics;
using IpPbx.WebAccess.Contract;
using System.Collections.Generic;
using IpPbx.WebAccess.Tools.Common;
using IpPbx.WebAccess.Tools.Exceptions;
using System.Text.RegularExpressions;
using System.IO;

using SWConfigDataSharedLib;
using SWConfigDataSharedLib.Tracing;
using SWConfigDataSharedLib.Exceptions;

namespace IpPbx.WebAccess.DataCollector.Store
{
    /// <summary>
    /// Describes one stored picture. UserId and SiteId are -1 for custom pictures, and
    /// OriginalFileName keeps the name as supplied before normalisation.
    /// </summary>
    public class UserPicture
    {
        public int UserId { get; set; }
        public int SiteId { get; set; }
        public string NewFileName { get; set; }
        public string OriginalFileName { get; set; }
        public string FileHash { get; set; }
        public bool IsCustomPicture { get; set; }

        public UserPicture(string newFileName, string originalFileName, string FileHash, bool isCustomPicture)
        {
            UserId = -1;
            SiteId = -1;
            NewFileName = newFileName;
            OriginalFileName = originalFileName;
            this.FileHash = FileHash;
            IsCustomPicture = isCustomPicture;
        }

        public UserPicture(int userId, int siteId, string fileName, string FileHash, bool isCustomPicture)
        {
            UserId = userId;
            SiteId = siteId;
            NewFileName = fileName;
            OriginalFileName = fileName; //track original file name
            this.FileHash = FileHash;
            IsCustomPicture = isCustomPicture;
        }
    }

    public class UserPictureStore
    {
        private static STraceInfo _log = new STraceInfo(
            new TraceSwitch("PicStore", "UserPictureStore", "2"),
            typeof(UserPictureStore), true);

        /// <summary>
        /// Keyed by GetIpPbxPictureId, e.g. "s2e15" for site 2, user 15.
        /// </summary>
        private Dictionary<string, UserPicture> ippbxPictures = new Dictionary<string, UserPicture>();
        /// <summary>
        /// Keyed by the output of GetCustomPictureFileName, so two different original names that
        /// normalise to the same key collide.
        /// </summary>
        private Dictionary<string, UserPicture> customPictures = new Dictionary<string, UserPicture>();

        public UserPictureStore() { }

        public string GetIpPbxPictureId(int userId, int siteId)
        {
            //IpPbx_Id + UserId
            return string.Format("s{0}e{1}", siteId, userId);
        }

        /// <summary>
        /// Same key as GetIpPbxPictureId plus ".png", e.g. site 2, user 15 gives "s2e15.png".
        /// </summary>
        public string GetIpPbxPictureFileName(int userId, int siteId)
        {
            //IpPbx_Id + UserId
            return string.Format("s{0}e{1}.png", siteId, userId);
        }

        /// <summary>
        /// Normalises a file name or username into a lookup key; Add and Get both depend on
        /// producing identical output for the same person. Lower-casing runs first, so upper-case
        /// umlauts are also converted below. A null name throws, which the callers catch.
        /// </summary>
        public string GetCustomPictureFileName(string name)
        {
            name = name.ToLower().Trim();

            //Remove File Extension
            if (name.Contains("."))
            {
                // Keeps only the text before the first dot, so "hans.mueller.jpg" becomes "hans",
                // not "hans.mueller".
                name = name.Split('.')[0];
            }

            //Remove special characters
            Regex regEx = new Regex("[\\\\/:*?\"<>|!§$%={}@´`+'#.,;\\[\\]]");
            name = regEx.Replace(name, string.Empty);

            //Remove German umlauts
            name = name.Replace("ä", "ae");
            // For example "Hans Müller.png" becomes "hans müller" after the earlier steps and
            // "hans mueller" here, before the run replacement below.
            name = name.Replace("ö", "oe");
            name = name.Replace("ü", "ue");
            name = name.Replace("ß", "ss");

            //Replace continous special characters
            name = IpPbxUtilities.ReplaceContinuousChars(name, ' ', /*for*/ '-');
            name = IpPbxUtilities.ReplaceContinuousChars(name, '_', /*for*/ '-');
            name = IpPbxUtilities.ReplaceContinuousChars(name, '-', /*for*/ '-');
            
            return name;
        }

        /// <summary>
        /// A repeated site and user pair is ignored with a warning, so the first hash recorded
        /// stays.
        /// </summary>
        public void AddIpPbxPicture(int userId, int siteId, string pictureHash)
        {
            try
            {
                string entryId = GetIpPbxPictureId(userId, siteId);

                if (ippbxPictures.ContainsKey(entryId))
                {
                    _log.TraceWarning("AddIpPbxPicture", "'{0}' already exists", entryId);
                    return;
                }

                string entryName = GetIpPbxPictureFileName(userId, siteId);
                ippbxPictures.Add(entryId, new UserPicture(userId, siteId, entryName, pictureHash, false));
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
        }

        /// <summary>
        /// Stores the picture under its normalised name while remembering the original name; a
        /// duplicate key is ignored with a warning.
        /// </summary>
        public void AddCustomPicture(string originalFileName, string pictureHash)
        {
            try
            {
                string entryName = GetCustomPictureFileName(originalFileName);

                if (customPictures.ContainsKey(entryName))
                {
                    _log.TraceWarning("AddCustomPicture", "'{0}' ({1}) already exists", originalFileName, entryName);
                    return;
                }

                customPictures.Add(entryName, new UserPicture(entryName, originalFileName, pictureHash, true));
                _log.TraceVerbose("AddCustomPicture", "'{0}' ({1})", originalFileName, entryName);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
        }

        /// <summary>
        /// Returns the PBX picture when one exists for the site and user, otherwise the custom
        /// picture whose key matches the normalised username, otherwise null. Null is also returned
        /// when an exception occurs.
        /// </summary>
        public UserPicture GetUserPictureEntry(int userId, int siteId, string username)
        {
            try
            {
                //First try getting the picture by IpPbx_Id (siteId) and userId
                //And if there is no entry, then try getting Custom Picture by username
                //This is because, IP PBX contact maybe have no Picture on PBX,
                //then check Storage for Custom Picture

                string ippbxPicId = GetIpPbxPictureId(userId, siteId);

                if (ippbxPictures.ContainsKey(ippbxPicId))
                {
                    _log.TraceVerbose("GetUserPictureEntry", "'{0}'", ippbxPicId);
                    return ippbxPictures[ippbxPicId];
                }

                string filteredName = GetCustomPictureFileName(username);

                if (customPictures.ContainsKey(filteredName))
                {
                    _log.TraceVerbose("GetUserPictureEntry", "'{0}' ({1})", username, filteredName);
                    return customPictures[filteredName];
                }

                _log.TraceVerbose("GetUserPictureEntry", "No entry found for '{0}' or '{1}'", ippbxPicId, filteredName);
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }

            return null;
        }

        /// <summary>
        /// Clears only the custom table; PBX pictures stay, so the two sets can be reloaded
        /// independently.
        /// </summary>
        public void ClearCustomPictures()
        {
            try
            {
                customPictures.Clear();
                _log.TraceVerbose("ClearCustomPictures", "()");
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
        }

        public void ClearIpPbxPictures()
        {
            try
            {
                ippbxPictures.Clear();
                _log.TraceVerbose("ClearIpPbxPictures", "()");
            }
            catch (Exception ex)
            {
                _log.TraceException(ex, true);
            }
        }
    }
}

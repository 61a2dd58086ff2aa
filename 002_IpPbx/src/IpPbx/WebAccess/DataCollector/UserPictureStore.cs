/*
 * Keeps two in-memory indexes of user pictures and resolves which picture belongs to a user. PBX
 * pictures are keyed by an id built from the site id and user id. Custom pictures are keyed by a
 * normalized form of their original file name. GetUserPictureEntry checks the PBX index first,
 * then the custom index using the username normalized the same way, so adding and lookup must
 * share one normalization. The add, lookup and clear methods catch and log exceptions instead of
 * throwing them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using SWConfigDataSharedLib.Tracing;

namespace IpPbx.WebAccess.DataCollector
{
    public class UserPictureStore
    {
        private static STraceInfo log = new STraceInfo(new TraceSwitch("PicStore", "UserPictureStore", "2"), typeof(UserPictureStore), true);

        /// <summary>
        /// Keyed by the id from GetIpPbxPictureId.
        /// </summary>
        private UserPictureCollection ippbxPictures = new UserPictureCollection();

        /// <summary>
        /// Keyed by the name from GetCustomPictureFileName.
        /// </summary>
        private UserPictureCollection customPictures = new UserPictureCollection();

        public UserPictureStore()
        {
        }

        /// <summary>
        /// For userId 42 and siteId 3 this gives "s3e42"; GetIpPbxPictureFileName adds ".png" to
        /// the same pattern.
        /// </summary>
        public string GetIpPbxPictureId(int userId, int siteId)
        {
            return string.Format("s{0}e{1}", siteId, userId);
        }

        public string GetIpPbxPictureFileName(int userId, int siteId)
        {
            return string.Format("s{0}e{1}.png", siteId, userId);
        }

        /// <summary>
        /// Example: "Büro!.png" becomes "büro!.png", then "büro!" after the split, "büro" once the
        /// regex drops "!", and "buero" after the umlaut replacement. ToLower uses the current
        /// culture, and a null name throws at ToLower.
        /// </summary>
        public string GetCustomPictureFileName(string name)
        {
            name = name.ToLower().Trim();
            if (name.Contains(".")) // file name or mail address
            {
                string[] parts = name.Split('.');
                name = parts[0]; // everything before the first dot
            }
            // Spaces, underscores and hyphens are not in the set, so they survive for the passes
            // below.
            name = Regex.Replace(name, @"[\\/:*?""<>|!§$%={}@´`+'#.,;\[\]]", string.Empty);
            name = name.Replace("ä", "ae");
            name = name.Replace("ö", "oe");
            name = name.Replace("ü", "ue");
            name = name.Replace("ß", "ss");
            name = Common.ReplaceContinuousChars(name, ' ', '-');
            name = Common.ReplaceContinuousChars(name, '_', '-');
            name = Common.ReplaceContinuousChars(name, '-', '-');

            return name;
        }

        public void AddIpPbxPicture(int userId, int siteId, string pictureHash)
        {
            try
            {
                string pictureId = GetIpPbxPictureId(userId, siteId);
                // On a duplicate id the first picture is kept and the new hash is ignored.
                if (ippbxPictures.ContainsKey(pictureId)) // should not happen
                {
                    log.TraceWarning("AddIpPbxPicture", "'{0}' already exists", pictureId);
                    return;
                }
                string pictureFileName = GetIpPbxPictureFileName(userId, siteId);

                ippbxPictures.Add(pictureId, new UserPicture(userId, siteId, pictureFileName, pictureHash, false));
            }
            catch (Exception ex)
            {
                log.TraceException(ex);
            }
        }

        public void AddCustomPicture(string originalFileName, string pictureHash)
        {
            try
            {
                string newFileName = GetCustomPictureFileName(originalFileName);
                // Different originals can normalize to one name. For example, "a.jpg" and "a.png"
                // both give "a", and only the first of them is kept.
                if (customPictures.ContainsKey(newFileName))  // should not happen
                {
                    log.TraceWarning("AddCustomPicture", "'{0}' ({1}) already exists", originalFileName, newFileName);
                    return;
                }
                // The normalized name serves as both the key and NewFileName, the original name is
                // kept alongside it, and the user and site ids stay -1.
                customPictures.Add(newFileName, new UserPicture(newFileName, originalFileName, pictureHash, true));
                log.TraceVerbose("AddCustomPicture", "'{0}' ({1})", originalFileName, newFileName);
            }
            catch (Exception ex)
            {
                log.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns null when neither index holds the user or an exception was caught, so callers
        /// must check the result for null.
        /// </summary>
        public UserPicture GetUserPictureEntry(int userId, int siteId, string username)
        {
            try
            {
                string pictureId = GetIpPbxPictureId(userId, siteId);
                if (ippbxPictures.ContainsKey(pictureId))
                {
                    log.TraceVerbose("GetUserPictureEntry", "'{0}'", pictureId);
                    return ippbxPictures[pictureId];
                }

                // The username is normalized like a custom file name, so user "x.y@z" matches a
                // custom picture added as "x.png".
                string customPictureFileName = GetCustomPictureFileName(username);
                if (customPictures.ContainsKey(customPictureFileName))
                {
                    log.TraceVerbose("GetUserPictureEntry", "'{0}' ({1})", username, customPictureFileName);
                    return customPictures[customPictureFileName];
                }
                log.TraceVerbose("GetUserPictureEntry", "No entry found for '{0}' or '{1}'", pictureId, customPictureFileName);
            }
            catch (Exception ex)
            {
                log.TraceException(ex);
            }
            return null;
        }

        /// <summary>
        /// Only the custom index is emptied; the PBX pictures stay.
        /// </summary>
        public void ClearCustomPictures()
        {
            try
            {
                customPictures.Clear();
                log.TraceVerbose("ClearCustomPictures", "()");
            }
            catch (Exception ex)
            {
                log.TraceException(ex);
            }
        }

        public void ClearIpPbxPictures()
        {
            try
            {
                ippbxPictures.Clear();
                log.TraceVerbose("ClearIpPbxPictures", "()");
            }
            catch (Exception ex)
            {
                log.TraceException(ex);
            }
        }
    }

    public class UserPictureCollection : Dictionary<string, UserPicture>
    {
    }

    public class UserPicture
    {
        public int UserId
        {
            get;
            set;
        }

        public int SiteId
        {
            get;
            set;
        }

        public string NewFileName
        {
            get;
            set;
        }

        public string OriginalFileName
        {
            get;
            set;
        }

        public string FileHash
        {
            get;
            set;
        }

        public bool IsCustomPicture
        {
            get;
            set;
        }

        /// <summary>
        /// Used for custom pictures: no user or site is known, so both ids are -1.
        /// </summary>
        public UserPicture(string newFileName, string originalFileName, string FileHash, bool isCustomPicture)
        {
            UserId = -1;
            SiteId = -1;
            NewFileName = newFileName;
            OriginalFileName = originalFileName;
            // The parameter shares the property's name, so "this." is needed; without it the
            // parameter would be assigned to itself.
            this.FileHash = FileHash;
            IsCustomPicture = isCustomPicture;
        }

        /// <summary>
        /// Used for PBX pictures: the generated file name fills both NewFileName and
        /// OriginalFileName.
        /// </summary>
        public UserPicture(int userId, int siteId, string fileName, string FileHash, bool isCustomPicture)
        {
            UserId = userId;
            SiteId = siteId;
            NewFileName = fileName;
            OriginalFileName = fileName;
            this.FileHash = FileHash;
            IsCustomPicture = isCustomPicture;
        }
    }
}

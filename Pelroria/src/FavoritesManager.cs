/*
 * Stores a list of favorite IP address strings as one comma-separated value, under the key
 * "IpAddresses" in the section "Favorites" of an INI-style file, using the Win32 profile-string
 * functions imported from kernel32. The file path is fixed in the constructor. LoadFavorites and
 * SaveFavorites are inverses through that comma join and split.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;

namespace Pelroria
{
    /// <summary>
    /// Method(s) acting as a facade for properties persistence.
    /// </summary>
    public class FavoritesManager : IFavoritesManager
    {
        #region Constructor

        public FavoritesManager(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentException("filename cannot be null or empty.");
            }
            _favoritesFile = filename;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Loads favorites from persistence.
        /// </summary>
        /// <returns>Favorites</returns>
        public IEnumerable<string> LoadFavorites()
        {
            // The value is read into a buffer of 8192 characters, so a longer stored value comes
            // back truncated.
            StringBuilder retVal = new StringBuilder(8192);
            // A missing key or file yields the empty default, which the split below turns into an
            // empty array.
            GetPrivateProfileString("Favorites", "IpAddresses", string.Empty, retVal, retVal.Capacity, _favoritesFile);
            return retVal.ToString().Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [DllImport("kernel32.dll")]
        private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Saves favorites to persistence.
        /// </summary>
        /// <returns>Returns true if successful false otherwise.</returns>
        /// <exception cref="ArgumentNullException">favoriteList is null</exception>
        public bool SaveFavorites(IEnumerable<string> favoriteList)
        {
            if(favoriteList == null)
            {
                throw new ArgumentNullException(nameof(favoriteList));
            }
            // An empty list is written as an empty string and loads back as no entries, while an
            // entry that contains a comma loads back as several entries.
            var joinedList = string.Join(",", favoriteList);
            return WritePrivateProfileString("Favorites", "IpAddresses", joinedList, _favoritesFile);
        }
        #endregion
        private readonly string _favoritesFile;
    }
}

/*
 * Contract for loading and saving a list of favorite strings; saving reports success as a bool.
 */
using System.Collections.Generic;

namespace Pelroria
{
    public interface IFavoritesManager
    {        
        IEnumerable<string> LoadFavorites();
        bool SaveFavorites(IEnumerable<string> favoriteList);
    }
}

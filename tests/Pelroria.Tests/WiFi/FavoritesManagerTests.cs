/*
 * Checks that favorites saved by one FavoritesManager on a temp file are read back by a fresh
 * instance, including an emptied list, and that a null save throws.
 */
using System;
using System.IO;
using Xunit;

namespace Pelroria.Tests.WiFi
{
    public class FavoritesManagerTests
    {
        [Fact]
        public void SavedFavoritesLoadBackFromTheFile()
        {
            var file = Path.GetTempFileName();
            try
            {
                var favorites = new[] { "192.0.2.10", "192.0.2.11" };
                Assert.True(new FavoritesManager(file).SaveFavorites(favorites));

                Assert.Equal(favorites, new FavoritesManager(file).LoadFavorites());

                // Every step uses a new manager on the same path, so each result must come from
                // the file and not from an instance.
                new FavoritesManager(file).SaveFavorites(new string[0]);
                Assert.Empty(new FavoritesManager(file).LoadFavorites());
                Assert.Throws<ArgumentNullException>(() => new FavoritesManager(file).SaveFavorites(null));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace BRAVOVIO
{
    /// <summary>
    /// A show or an order that the user starred. ItemID is the show's or the order's id, and Type
    /// says which: "Show" or "Order".
    /// </summary>
    public class FavoriteItem
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        public string Name { get; set; }
        public int ItemID { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// The favourites kept on this device, in a SQLite file in the app's data folder. Awaiting
    /// Instance gives the one opened database.
    /// </summary>
    public class FavoritesDatabase
    {
        public static readonly Task<FavoritesDatabase> Instance = OpenAsync();

        readonly SQLiteAsyncConnection Database;

        FavoritesDatabase(string path)
        {
            Database = new SQLiteAsyncConnection(path);
        }

        static async Task<FavoritesDatabase> OpenAsync()
        {
            FavoritesDatabase database = new FavoritesDatabase(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Favorites.db3"));
            await database.Database.CreateTableAsync<FavoriteItem>();
            return database;
        }

        public Task<List<FavoriteItem>> GetItemsAsync()
        {
            return Database.Table<FavoriteItem>().ToListAsync();
        }

        public Task<FavoriteItem> GetItemAsync(int id)
        {
            return Database.Table<FavoriteItem>().Where(i => i.ID == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Inserts the item and fills in its new ID.
        /// </summary>
        public Task<int> SaveItemAsync(FavoriteItem item)
        {
            return Database.InsertAsync(item);
        }

        public Task<int> DeleteItemAsync(FavoriteItem item)
        {
            return Database.DeleteAsync(item);
        }

        public Task<int> DeleteAllItems()
        {
            return Database.DeleteAllAsync<FavoriteItem>();
        }
    }
}

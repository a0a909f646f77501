/*
 * Reorders grouped locations and appends a Favorites group. Each incoming CollectionViewGroup is
 * kept, and every location with IsFavorite set is collected on the way. The groups are then sorted
 * by their LocationGroups Order, and a FavoritesCollectionViewGroup holding the favorites is added
 * last. Favorite locations therefore appear both in their own group and in Favorites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DorlaTor.ViewModel;

namespace DorlaTor.Converters {
    public class LocationsListGroupOrderFavoriteAdditionConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            IList groups = value as IList;
            // A null, non-list or empty input leaves the target unchanged.
            if(groups == null || groups.Count == 0) {
                return Binding.DoNothing;
            }

            ObservableCollection<CollectionViewGroup> fixedGroups = new ObservableCollection<CollectionViewGroup>();
            var favoritesLocations = new List<LocationVm>();

            foreach(CollectionViewGroup group in groups) {
                fixedGroups.Add(group);
                // Every item of every group is cast to LocationVm, so groups must contain only
                // locations.
                foreach(LocationVm loc in group.Items) {
                    if(loc.IsFavorite) {
                        favoritesLocations.Add(loc);
                    }
                }
            }

            var favoritesGroup = new FavoritesCollectionViewGroup(LocationGroups.Favorites.HeaderText);
            favoritesGroup.AddItems(favoritesLocations);

            // The collection initializer runs Add after the ordered copy is built, so Favorites
            // always ends up last, regardless of any Order value.
            fixedGroups = new ObservableCollection<CollectionViewGroup>(
                fixedGroups.OrderBy(gr => LocationGroups.FindByName(gr.Name.ToString()).Order))
            {
                favoritesGroup
            };

            // The Favorites group is a snapshot taken during this conversion, so later IsFavorite
            // changes show only after the binding converts again.
            return new ReadOnlyObservableCollection<CollectionViewGroup>(fixedGroups);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Group whose items are filled directly through ProtectedItems, so Favorites can be built
    /// without a CollectionView.
    /// </summary>
    public class FavoritesCollectionViewGroup : CollectionViewGroup {
        public FavoritesCollectionViewGroup(object name) : base(name) { }
        public void AddItem(object item) { this.ProtectedItems.Add(item); }
        public void AddItems(System.Collections.IEnumerable newItems) {
            foreach(var item in newItems) {
                this.ProtectedItems.Add(item);
            }
        }

        /// <summary>
        /// Returning true marks the items as leaves rather than subgroups, so they are shown as
        /// items.
        /// </summary>
        public override bool IsBottomLevel {
            get {
                return true;
            }
        }
    }
}

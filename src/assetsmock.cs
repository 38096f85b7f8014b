/*
 * Keeps an ordered list of assets and an optional active index, where -1 means that no asset is
 * active. Lookups by index return null instead of throwing when the index is past the end. Every
 * deletion clears the active selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace editorwpf
{
    internal class AssetMock
    {
        internal string name() { return name_; }

        private string name_ = "";
    }


    internal class AssetsMock
    {
        
        internal bool empty()
        {
            return assets_.Count == 0;
        }

        internal uint count()
        {
            return (uint)assets_.Count;
        }

        internal AssetMock at(uint index)
        {
            // An index past the end yields null; for example, with 3 assets, at(3) returns null.
            if (index >= assets_.Count) {
                return null;
            }
            return assets_[(int)index];
        }

        internal void delete_at(uint index)
        {
            if ((uint)assets_.Count <= index) {
                return;
            }
            assets_.RemoveAt((int)index);
            // The selection is cleared after every removal, even when a different asset was
            // removed, because the stored index could now point at a shifted or missing entry.
            active_index_ = -1;
        }

        internal void delete_active()
        {
            if (active_index_ < 0) {
                return;
            }
            delete_at((uint)active_index_);
        }

        internal bool activate_asset(int index)
        {
            // Returns false when nothing changes: the index is already active, or it lies past the
            // end of the list.
            if (active_index_ == index) {
                return false;
            }
            if (index >= assets_.Count) {
                return false;
            }
            active_index_ = index;
            return true;
        }

        internal int active_asset_idx()
        {
            return active_index_;
        }

        internal AssetMock active_asset()
        {
            if (active_index_ < 0) {
                return null;
            }
            return assets_[active_index_];
        }

        private List<AssetMock> assets_ = new List<AssetMock>();
        private int active_index_ = -1;
    }
}

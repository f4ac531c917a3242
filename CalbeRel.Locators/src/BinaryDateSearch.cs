using System;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Stepwise search: the caller supplies each probed value, so no log storage is held here.
    /// </summary>
    class BinaryDateSearch
    {
        public enum SearchType
        {
            FirstOfBlock,
            LastOfBlock
        }

        public const int STILL_LOOKING = -1;
        public const int NOT_FOUND = -2;

        private int low;
        private int mid;
        private int high;

        private SearchType searchType;

        public BinaryDateSearch()
        {
            low = 0;
            mid = 0;
            high = 0;
            searchType = SearchType.FirstOfBlock;
        }

        public BinaryDateSearch(int iFrom, int iTo, SearchType type)
        {
            low = iFrom;
            mid = 0;
            high = iTo;
            searchType = type;
        }

        public void Reinitialise(int iFrom, int iTo, SearchType type)
        {
            low = iFrom;
            mid = 0;
            high = iTo;
            searchType = type;
        }

        /// <summary>
        /// Ceiling is needed for LastOfBlock because that search sets low = mid; with low 4 and
        /// high 5 a floored mid of 4 would leave the range unchanged forever, while ceiling gives
        /// 5.
        /// </summary>
        public int GetCurrentPosition()
        {
            if (searchType == SearchType.LastOfBlock)
                mid = (int)Math.Ceiling(((double)low + (double)high) / 2.0);
            else
                mid = (low + high) / 2;
            return mid;
        }

        /// <summary>
        /// Call GetCurrentPosition first, read the entry at that index, then pass its time here;
        /// repeat while STILL_LOOKING is returned.
        /// </summary>
        public int SearchCurrent(DateTime value, DateTime currentValue)
        {
            int position;
            if (searchType == SearchType.LastOfBlock)
                position = BinarySearchForLast(value, currentValue);
            else
                position = BinarySearchForFirst(value, currentValue);

            return position;
        }

        //since this is a binary search we will want to know the "position" rather than the value
        //furthermore since this search is for a datetime rather than an exact value we will reduce the pool of information we search each time
        //but rather than (low + high) / 2; we must check which way round the the dates fall in ms time if we set "high" = mid or low = mid then we will clearly get stuck in a "endless" loop
        private int BinarySearchForFirst(DateTime value, DateTime currentValue)
        {
            // Entries must be sorted by time ascending; the range only narrows, so the loop ends
            // once low meets high.
            if (low < high)
            {
                if (currentValue < value)
                    //there must be a better value so look higher
                    low = mid + 1;
                else
                    //high might be the correct range so look lower
                    high = mid;

                return STILL_LOOKING; // still looking
            }
            else
            {
                // A match is only reported when the range has collapsed to one index whose time
                // equals the target exactly; a time that falls between entries gives NOT_FOUND.
                if (low == high && currentValue == value)
                    return low; // found it at position low
                else
                    return NOT_FOUND; //error not found
            }
        }

        //since this is a binary search we will want to know the "position" rather than the value
        //furthermore since this search is for a datetime rather than an exact value we will reduce the pool of information we search each time
        //but rather than (low + high) / 2; we must check which way round the the dates fall in ms time if we set "high" = mid or low = mid then we will clearly get stuck in a "endless" loop
        private int BinarySearchForLast(DateTime value, DateTime currentValue)
        {
            // Low moves up to mid on equal times, so the last of several equal timestamps is kept
            // in range.
            if (low < high)
            {
                if (currentValue > value)
                    //there must be a better millisecond value so look lower
                    high = mid - 1;
                else
                    //low might be the correct range so look higher
                    low = mid;

                return STILL_LOOKING; // still looking
            }
            else
            {
                if (low == high && currentValue == value)
                    return low; // found it at position low
                else
                    return NOT_FOUND; //error not found
            }
        }
    }
}

using System.Collections.Generic;
using Common;
using ToolControlOperations;
using ToolControlService.CallbackManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlService.ToolCribSeatManagement
{
    /// <summary>
    /// Manages the list of active tool crib seats
    /// </summary>
    public class ToolCribSeatManager
    {
        /// <summary>
        /// List of admin connections maintained by the service
        /// </summary>
        private readonly AdminChannelList mChannelList;

        /// <summary>
        /// Guards mActiveSeats; refresh, count check and add must happen together so two requests
        /// cannot both take the last free seat.
        /// </summary>
        private readonly object mLockObject = new object();

        /// <summary>
        /// List of active tool crib seats
        /// </summary>
        private readonly List<IToolCribSeat> mActiveSeats = new List<IToolCribSeat>();

        public ToolCribSeatManager(AdminChannelList channelList)
        {
            mChannelList = channelList;
        }

        /// <summary>
        /// Requests that <paramref name="seat"/> be added to mActiveSeats, and opens a new
        /// tool crib seat, if necessary
        /// </summary>
        /// <exception cref="ToolControlException"> If there is no license established in
        ///     LicenseInfo or the number of active tool crib seats is greater than the number
        ///     of seats allowed by the license </exception>
        /// <param name="seat"> The seat to open </param>
        public void RequestSeat(IToolCribSeat seat)
        {
            // Read outside the lock; a missing licence fails before the seat list is touched.
            var currentInfo = LicensingHelper.GetCurrent(false);
            if (currentInfo == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.kLicenseNotFoundForToolCribSeat, ConditionLocations.kToolCribSeatManager));
            }

            lock (mLockObject)
            {
                // Drops seats whose admin channel is gone and any earlier seat on this caller's
                // channel, so reconnecting does not count twice.
                RefreshSeatList(seat);
                // With a licence for 3 seats and 3 active, the fourth request is refused; at 2
                // active it is added.
                if (currentInfo.NumberOfToolCribSeats <= mActiveSeats.Count)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.kMaxNumberOfToolCribSeats, ConditionLocations.kToolCribSeatManager));
                }

                mActiveSeats.Add(seat);
                Log.Write($"Added seat {mActiveSeats.Count} out of {currentInfo.NumberOfToolCribSeats}");
            }
        }

        /// <summary>
        /// Removes an active tool crib seat from the list of active tool crib seats
        /// </summary>
        /// <param name="seat"></param>
        public void RemoveSeat(IToolCribSeat seat)
        {
            lock (mLockObject)
            {
                // Removing a seat that is not in the list does nothing.
                mActiveSeats.Remove(seat);
                Log.Write($"Removing seat ... Remaining active seats = {mActiveSeats.Count}");
            }
        }

        /// <summary>
        /// Removes seats that are not in the list of allowed channels from mActiveSeats, and
        ///     removes <paramref name="seat"/> from mActiveSeats
        /// </summary>
        /// <param name="seat"></param>
        private void RefreshSeatList(IToolCribSeat seat)
        {
            // Count taken before pruning so the log reports how many stale seats were removed.
            var numActiveSeats = mActiveSeats.Count;
            // A seat counts only while its admin channel is still in mChannelList.
            mActiveSeats.RemoveAll(s => !mChannelList.Contains(s.AdminChannel));
            if (seat != null)
            {
                mActiveSeats.RemoveAll(s => s.AdminChannel == seat.AdminChannel);
            }

            if (numActiveSeats != mActiveSeats.Count)
            {
                Log.Write($"Removed {numActiveSeats - mActiveSeats.Count} inactive seats");
            }
        }
    }
}

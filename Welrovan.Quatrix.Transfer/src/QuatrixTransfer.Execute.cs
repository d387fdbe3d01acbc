using System;

namespace Welrovan.Quatrix.Transfer
{
    public abstract partial class QuatrixTransfer<T>
    {
        /// <summary>
        /// The worker thread's body: starts the item, hands a failure to OnError and always ends
        /// with OnFinish, which frees the item's slot.
        /// </summary>
        protected virtual void SafeExecute(object obj)
        {
            var item = (T)obj;
            try
            {
                item.Start();
            }
            catch (Exception ex)
            {
                OnError(item, ex);
            }
            finally
            {
                OnFinish(item);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace net.Pkcs11Admin
{
    /// <summary>
    /// Một module PKCS#11 đã nạp (driver của USB Token) và các slot của nó.
    /// </summary>
    public class Pkcs11Library : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        private IPkcs11Library _library;

        /// <summary>
        /// logger: module PKCS#11 logger; khi có, module này được nạp và tự chuyển tiếp tới
        /// library theo biến môi trường mà Pkcs11Admin.LoadLibrary đã đặt.
        /// </summary>
        public Pkcs11Library(string library, string logger)
        {
            _library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, string.IsNullOrEmpty(logger) ? library : logger, AppType.MultiThreaded);
            Slots = new List<Pkcs11Slot>();
            foreach (ISlot slot in _library.GetSlotList(SlotsType.WithOrWithoutTokenPresent))
                Slots.Add(new Pkcs11Slot(slot));
        }

        public List<Pkcs11Slot> Slots { get; private set; }

        public void Dispose()
        {
            if (_library == null)
                return;
            foreach (Pkcs11Slot slot in Slots)
                slot.Dispose();
            _library.Dispose();
            _library = null;
        }
    }
}

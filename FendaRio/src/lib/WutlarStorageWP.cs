/*
 * Persists a list of PaymentSession records as XML in a file inside the app's isolated storage,
 * using DataContractSerializer. The list is cached in memory after the first read or write. Each
 * mutating method loads the whole list through GetItems, changes it and writes the whole list back
 * through SetItems. Sessions are matched only by their i.id value, and list order is kept, so
 * RemoveFirstItem always drops the oldest appended entry. GetSerializedItem separately turns one
 * session into JSON bytes for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage; // for isolated storage
using System.IO; // for writing to and from storage
using System.Xml.Serialization; // for serializing
using FendaRio.lib.wutlar;
using Zenbedor.model;
using System.Runtime.Serialization;
using System.Xml;
using System.Runtime.Serialization.Json;

namespace FendaRio.lib
{
    class WutlarStorageWP
    {
        private static readonly string wutlarStorageFolder = "ZenbedorWutlarStorage";
        private static readonly string wutlarStorageFile = "PaymentSessions.xml";

        /// <summary>
        /// A null value means the list has not been loaded yet. Once it is set, GetItems returns
        /// this same list instance, so changes callers make to the returned list also change the
        /// cache.
        /// </summary>
        private List<PaymentSession> _items = null;

        private string GetStorageFileFullPath()
        {
            return Path.Combine(wutlarStorageFolder, wutlarStorageFile);
        }

        private IsolatedStorageFile fileStorage = null;
        private DataContractSerializer ser = null;

        /// <summary>
        /// If isolated storage cannot be opened, fileStorage and ser stay null. Later reads then
        /// fall into their catch blocks and return an empty list, and writes are silently skipped.
        /// </summary>
        public WutlarStorageWP()
        {
            this.fileStorage = null;

            try
            {
                this.fileStorage = IsolatedStorageFile.GetUserStoreForApplication();
                this.fileStorage.CreateDirectory(wutlarStorageFolder); // if exists, nothing is done
                this.ser = new DataContractSerializer(typeof(List<PaymentSession>));
            }
            catch (IsolatedStorageException ise)
            {
                // do nothing
            }
        }

        public void SetItems(List<PaymentSession> items)
        {
            try
            {
                // The cache is updated before the file write, so this instance keeps the new list
                // even if writing fails.
                this._items = items; // cache stored items

                // FileMode.Create truncates any existing file, so the old contents are fully
                // replaced by the new list.
                IsolatedStorageFileStream fStream = new IsolatedStorageFileStream(this.GetStorageFileFullPath(),
                    FileMode.Create, this.fileStorage);
                using (XmlWriter wtr = XmlWriter.Create(fStream, new XmlWriterSettings { CloseOutput = true }))
                {
                    this.ser.WriteObject(wtr, items);
                    wtr.Close();
                    fStream.Close();
                }
            }
            catch (Exception e)
            {
                // do nothing
            }
        }

        public List<PaymentSession> GetItems()
        {
            if (this._items != null)
            {
                return this._items; // return cached value of storage content
            }

            // If the file is missing or reading fails, a fresh empty list is returned without
            // being cached, so the next call tries the file again.
            List<PaymentSession> items = new List<PaymentSession>();
            try
            {
                if (this.fileStorage.FileExists(this.GetStorageFileFullPath()))
                {
                    using (IsolatedStorageFileStream fStream = this.fileStorage.OpenFile(this.GetStorageFileFullPath(), FileMode.Open))
                    {
                        XmlReader reader = XmlReader.Create(fStream);
                        items = this.ser.ReadObject(reader) as List<PaymentSession>;
                        this._items = items;
                        reader.Close();
                        fStream.Close();
                        return items;
                    }
                }
            }
            catch (Exception e)
            {
                // do nothing
            }

            return items;
        }

        public virtual void AddItem(PaymentSession item)
        {
            // Appends without checking for duplicates, so two sessions with the same id can both
            // be stored.
            List<PaymentSession> items = this.GetItems();
            items.Add(item);
            this.SetItems(items);
        }

        public virtual void UpdateItem(PaymentSession item)
        {
            List<PaymentSession> items = this.GetItems();
            // Works as an upsert: a matching session is replaced in place, and an unknown one is
            // appended at the end.
            int pos = ItemInStorage(item);
            if (pos > -1)
            {
                items[pos] = item;
            }
            else
            {
                items.Add(item);
            }

            this.SetItems(items);
        }

        public virtual PaymentSession FindItemInStorage(PaymentSession item)
        {
            int pos = ItemInStorage(item);
            if (pos < 0)
            {
                return null;
            }
            List<PaymentSession> items = this.GetItems();
            return items[pos];
        }

        public virtual void RemoveItem(PaymentSession item)
        {
            List<PaymentSession> items = this.GetItems();
            int pos = ItemInStorage(item);
            if (pos > -1)
            {
                items.RemoveAt(pos);
                this.SetItems(items);
            }
        }

        public virtual void RemoveFirstItem()
        {
            List<PaymentSession> items = this.GetItems();
            if (items.Count > 0)
            {
                items.RemoveAt(0);
                this.SetItems(items);
            }
        }

        /// <summary>
        /// The loop does not stop at the first match, so the last matching index is returned. For
        /// example, ids [a, b, a] searched for a give 2. A session with a null id never matches,
        /// and the result is -1 when nothing matches.
        /// </summary>
        public virtual int ItemInStorage(PaymentSession item)
        {
            int found = -1;
            List<PaymentSession> items = this.GetItems();
            for (int i = 0; i < items.Count; i++)
            {
                PaymentSession storageItem = items[i];
                if (storageItem.i.id != null && item.i.id != null && storageItem.i.id.Equals(item.i.id))
                {
                    found = i;
                }
            }
            return found;
        }

        public PaymentSession FindItemByPaymentPublicID(string publicID)
        {
            // A probe session is built with only the id set, because matching looks at nothing
            // else. A null publicID therefore always gives null.
            PaymentSession item = new PaymentSession();
            item.i = new PaymentInfo();
            item.i.id = publicID;
            return this.FindItemInStorage(item);
        }

        public byte[] GetSerializedItem(PaymentSession item)
        {
            try
            {
                // Uses JSON, unlike the XML file format, and serializes a single session. Returns
                // null if serialization throws.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PaymentSession));

                MemoryStream stream = new MemoryStream();
                ser.WriteObject(stream, item);
                return stream.ToArray();
            }
            catch (Exception e)
            {
                // do nothing
            }

            return null;
        }

        public void ClearItems()
        {
            // Writes an empty list instead of deleting the file, which also resets the cache to
            // empty.
            this.SetItems(new List<PaymentSession>());
        }

    }
}

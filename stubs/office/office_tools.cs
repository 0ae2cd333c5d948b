// Stand-in for the VSTO runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook,
// Microsoft.Office.Tools.Ribbon, Microsoft.VisualStudio.Tools.Applications.Runtime):
// just enough for the add-in's generated code to load and run.

using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
            this.index = index;
        }

        public int index { get; private set; }
    }

    /// <summary>
    /// What a host calls, in this order, to load an add-in as the VSTO loader does:
    /// Initialize, InitializeDataBindings, FinishInitialization (raises Startup),
    /// CreateRibbonExtensibilityObject; OnShutdown raises Shutdown.
    /// </summary>
    public interface IEntryPoint
    {
        void Initialize();
        void InitializeDataBindings();
        void FinishInitialization();
        void OnShutdown();
        Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject();
    }
}

namespace Microsoft.Office.Tools
{
    using Microsoft.VisualStudio.Tools.Applications.Runtime;

    public interface ICachedDataProvider
    {
        bool IsCacheInitialized { get; }
        void FillCachedData(object hostItem);
        void StartCaching(object hostItem, string memberName);
        void StopCaching(object hostItem, string memberName);
        bool IsCached(object hostItem, string memberName);
        bool NeedsFill(object hostItem, string memberName);
    }

    public interface IHostItemProvider
    {
    }

    public interface CustomTaskPane
    {
    }

    /// <summary>
    /// This collection holds no panes and does nothing on init or dispose. VSTO's collection
    /// creates and shows custom task panes.
    /// </summary>
    public class CustomTaskPaneCollection : IDisposable
    {
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Dispose()
        {
        }
    }

    public interface Factory
    {
        CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, IHostItemProvider hostItemProvider, string primaryCookie, string identifier, object containerComponent);
        Ribbon.RibbonFactory GetRibbonFactory();
    }

    public class AddInBase : IEntryPoint
    {
        private readonly Factory factory;
        private readonly IServiceProvider service_provider;
        private readonly string primary_cookie;
        private readonly string identifier;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            this.factory = factory;
            this.service_provider = serviceProvider;
            this.primary_cookie = primaryCookie;
            this.identifier = identifier;
        }

        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected ICachedDataProvider DataHost
        {
            get
            {
                // This is always null in the stub. VSTO hands the add-in its cached-data provider
                // here.
                return null;
            }
        }

        protected T GetHostItem<T>(Type type, string primaryCookie)
        {
            if (service_provider == null)
            {
                return default(T);
            }
            return (T)service_provider.GetService(type);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected virtual void Initialize()
        {
        }

        protected virtual void InitializeDataBindings()
        {
        }

        protected virtual void FinishInitialization()
        {
        }

        protected void OnStartup()
        {
            EventHandler h = Startup;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        protected virtual void OnShutdown()
        {
            EventHandler h = Shutdown;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }

        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        void IEntryPoint.Initialize()
        {
            Initialize();
        }

        void IEntryPoint.InitializeDataBindings()
        {
            InitializeDataBindings();
        }

        void IEntryPoint.FinishInitialization()
        {
            FinishInitialization();
        }

        void IEntryPoint.OnShutdown()
        {
            OnShutdown();
        }

        Microsoft.Office.Core.IRibbonExtensibility IEntryPoint.CreateRibbonExtensibilityObject()
        {
            return CreateRibbonExtensibilityObject();
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory : Microsoft.Office.Tools.Factory
    {
    }

    public interface IFormRegion
    {
    }

    public abstract class FormRegionCollectionBase : IList<IFormRegion>
    {
        private readonly IList<IFormRegion> list;

        protected FormRegionCollectionBase(IList<IFormRegion> list)
        {
            this.list = list ?? new List<IFormRegion>();
        }

        public IFormRegion this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                list[index] = value;
            }
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return list.IsReadOnly;
            }
        }

        public void Add(IFormRegion item)
        {
            list.Add(item);
        }

        public void Clear()
        {
            list.Clear();
        }

        public bool Contains(IFormRegion item)
        {
            return list.Contains(item);
        }

        public void CopyTo(IFormRegion[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public IEnumerator<IFormRegion> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public int IndexOf(IFormRegion item)
        {
            return list.IndexOf(item);
        }

        public void Insert(int index, IFormRegion item)
        {
            list.Insert(index, item);
        }

        public bool Remove(IFormRegion item)
        {
            return list.Remove(item);
        }

        public void RemoveAt(int index)
        {
            list.RemoveAt(index);
        }
    }

    public class OutlookAddInBase : Microsoft.Office.Tools.AddInBase
    {
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
            : base(factory, serviceProvider, primaryCookie, identifier)
        {
        }

        /// <summary>
        /// Every overload returns a new empty list and ignores its arguments. VSTO returns the form
        /// regions open in Outlook.
        /// </summary>
        public IList<IFormRegion> GetFormRegions()
        {
            return new List<IFormRegion>();
        }

        public IList<IFormRegion> GetFormRegions(Microsoft.Office.Interop.Outlook.Explorer explorer, Type formRegionCollectionType)
        {
            return new List<IFormRegion>();
        }

        public IList<IFormRegion> GetFormRegions(Microsoft.Office.Interop.Outlook.Inspector inspector, Type formRegionCollectionType)
        {
            return new List<IFormRegion>();
        }
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory
    {
    }

    public abstract class RibbonCollectionBase
    {
        /// <summary>
        /// The factory is not kept.
        /// </summary>
        protected RibbonCollectionBase(RibbonFactory factory)
        {
        }

        protected T GetRibbonContextCollection<T>(object context)
        {
            // This always gives default(T), which is null for a collection type, whatever the
            // context. VSTO returns the ribbons that belong to the given window.
            return default(T);
        }
    }
}

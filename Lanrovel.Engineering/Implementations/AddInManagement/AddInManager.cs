/*
 * Keeps add-ins in a list in registration order; registering one adds it, calls its StartUpAddIn
 * at once and returns the manager so registrations can be chained. Control descriptions from all
 * add-ins are gathered and sorted by Order, and CreateAddInControlDescription builds the private
 * description type that carries that Order.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrovel.Engineering;
using Lanrovel.Engineering.AddInManagement.Contracts.Model;
using Lanrovel.Engineering.AddInManagement.Contracts.Services;

namespace Lanrovel.Implementations.AddInManagement
{
    /// <summary>Holds the registered add-ins in their order and starts each as it is registered.</summary>
    internal sealed class AddInManager : IAddInManager
    {
        private readonly List<IAddIn> addIns = new List<IAddIn>();

        public IReadOnlyList<IAddIn> AddIns => this.addIns;

        public IAddInManager RegisterAddIn(IAddIn addIn)
        {
            // Added before start-up, so an add-in whose StartUpAddIn throws is still listed;
            // registering the same add-in twice lists and starts it twice.
            this.addIns.Add(addIn);
            addIn.StartUpAddIn();
            return this;
        }

        public ReadOnlyCollection<IAddInControlDescription> GetControlDescriptions(object context)
        {
            // A null list from an add-in counts as empty, and a description not built by this
            // class sorts as order 0. OrderBy is stable, so orders 2, 0, 1 come out 0, 1, 2 and
            // equal orders keep add-in order.
            return new ReadOnlyCollection<IAddInControlDescription>(this.addIns
                .SelectMany(addIn => addIn.GetControlDescriptions(context) ?? Enumerable.Empty<IAddInControlDescription>())
                .OrderBy(description => (description as AddInControlDescription)?.Order ?? 0));
        }

        public IAddInControlDescription CreateAddInControlDescription(IAddIn addIn, string id, string text, int order, object image)
        {
            return new AddInControlDescription(addIn, id, text, order, image);
        }

        private sealed class AddInControlDescription : IAddInControlDescription
        {
            public AddInControlDescription(IAddIn addIn, string id, string text, int order, object image)
            {
                this.AddIn = addIn;
                this.Id = id;
                this.Text = text;
                this.Order = order;
                this.Image = image;
            }

            public IAddIn AddIn { get; }

            public string Id { get; }

            public string Text { get; }

            public int Order { get; }

            public object Image { get; }

            public override string ToString() => this.Text;
        }
    }
}

/*
 * Holds the add-in-wide objects. ThisAddIn and Factory can each be set only once: any later set,
 * even to null, throws NotSupportedException. Ribbons builds its collection from the factory on
 * first read and returns the same one after that, so Factory must be set before then. The assembly
 * attribute lets the test assembly use these internal members.
 */
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TalvaVex.Tests")]
namespace TalvaVex
{
    internal sealed partial class Globals
    {
        private static ThisAddIn _ThisAddIn;
        private static Microsoft.Office.Tools.Excel.ApplicationFactory _factory;
        private static ThisRibbonCollection _ThisRibbonCollection;

        private Globals()
        {
        }

        internal static ThisAddIn ThisAddIn
        {
            get { return _ThisAddIn; }
            set
            {
                if (_ThisAddIn == null)
                {
                    _ThisAddIn = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static Microsoft.Office.Tools.Excel.ApplicationFactory Factory
        {
            get { return _factory; }
            set
            {
                if (_factory == null)
                {
                    _factory = value;
                }
                else
                {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static ThisRibbonCollection Ribbons
        {
            get
            {
                if (_ThisRibbonCollection == null)
                {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }
    }

    internal sealed partial class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : base(factory)
        {
        }

        internal MainRibbon MainRibbon
        {
            // Gives typed access to the main ribbon through the base collection's GetRibbon.
            get { return this.GetRibbon<MainRibbon>(); }
        }
    }
}

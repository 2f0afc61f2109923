/*
 * Wraps one search result from a SearchHitDto for display, keeping the DTO's values and deriving
 * the text and icon the view shows. The constructor copies every field once and nothing changes
 * them afterwards, so each property returns the value it was built with.
 */
using System.Globalization;
using App.Icons;
using Avalonia.Media;
using JallaNex.Decompiler.Service.Contract.Dto;

namespace App.Core
{
    public sealed class SearchHit
    {
        private readonly string _nodeId;
        private readonly string _nodeName;
        private readonly string _objectName;
        private readonly string _area;
        private readonly string? _viewId;
        private readonly int _line;
        private readonly int _column;
        private readonly int _length;
        private readonly string _text;

        public SearchHit(SearchHitDto hit)
        {
            _nodeId = hit.NodeId;
            _nodeName = hit.NodeName;
            _objectName = hit.ObjectName;
            _area = hit.Area;
            _viewId = hit.ViewId;
            _line = hit.Line;
            _column = hit.Column;
            _length = hit.Length;
            _text = hit.Text;
        }

        public string NodeId => _nodeId;
        public string NodeName => _nodeName;
        public string ObjectName => _objectName;
        public string Area => _area;
        public string? ViewId => _viewId;
        public int Line => _line;
        public int Column => _column;
        public int Length => _length;
        public string Text => _text;

        public string LineText => (Line + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Only "designer" and "code" are translated; any other area value is shown exactly as
        /// received.
        /// </summary>
        public string AreaText =>
            Area == "designer" ? Localizer.Translate("search.area.designer") :
            Area == "code" ? Localizer.Translate("search.area.code") : Area;

        /// <summary>
        /// Only "code" hits get the method icon; every other area, including unknown ones, gets the
        /// form icon.
        /// </summary>
        public IImage? Icon => IconCatalog.GetIcon(Area == "code" ? "method" : "form");
    }
}

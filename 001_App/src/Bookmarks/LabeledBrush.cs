using Avalonia.Media;

namespace Bookmarks {
	public sealed class LabeledBrush {
		private readonly string kind;
		private readonly string label;
		private readonly IBrush fill;

		public LabeledBrush(string kind, string label) {
			this.kind = kind;
			this.label = label;
			// The brush is looked up once here from kind through HexViewControl.BrushForKind, and
			// Fill returns that stored brush on every later read.
			this.fill = HexViewControl.BrushForKind(kind);
		}

		public string Kind {
			get {
				return this.kind;
			}
		}

		public string Label {
			get {
				return this.label;
			}
		}

		public IBrush Fill {
			get {
				return this.fill;
			}
		}
	}
}

/*
 * Holds a fixed piece of SQL text for a fragment tree; null and empty text are both stored as
 * null, so IsEmpty is true and AddSql appends nothing.
 */
using System.Text;

namespace Zalritia.Common.Data.Sql
{
	/// <summary>
	/// Placeholder node for simple <see cref="System.String"/> object.
	/// </summary>
	public class TextFragment : ISqlTextFragment
	{
		string _text;

		public TextFragment( string text )
		{
			_text = text != null && text.Length > 0 ? text : null;
		}

		public bool IsEmpty
		{
			get { return _text == null; }
		}

		#region ISqlTextFragment member
		public void AddSql( StringBuilder sql, ISqlDialect dialect )
		{
			if ( _text != null )
				sql.Append( _text );
		}

		public void AddSql( StringBuilder sql, ISqlStatement statement, ISqlDialect dialect )
		{
			AddSql( sql, dialect );
		}

		/// <summary>
		/// Returns null for empty text.
		/// </summary>
		public override string ToString()
		{
			return _text;
		}
		#endregion
	}
}

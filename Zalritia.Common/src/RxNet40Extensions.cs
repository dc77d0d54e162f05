/*
 * Casts a DataType to DbType by its underlying numeric value.
 */
using System.Data;
using Zalritia.Common.Data;

namespace Zalritia.Common
{
   public static class RxNet40Extensions
   {
       public static DbType ToDbType( this DataType type )
       {
          return (DbType) type;
       }
   }
}

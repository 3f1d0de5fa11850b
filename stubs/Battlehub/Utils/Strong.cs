// Stand-in for Battlehub.Utils.Strong (Battlehub Runtime Editor): turns a lambda such as
// `x => x.Speed` into the PropertyInfo/FieldInfo it names, so editors can bind to members.
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Battlehub.Utils
{
    public static class Strong
    {
        public static MemberInfo MemberInfo<T, TResult>(Expression<Func<T, TResult>> p_expression) => Member(p_expression.Body);

        public static MemberInfo MemberInfo<TResult>(Expression<Func<TResult>> p_expression) => Member(p_expression.Body);

        public static PropertyInfo PropertyInfo<T, TResult>(Expression<Func<T, TResult>> p_expression) => (PropertyInfo)Member(p_expression.Body);


        private static MemberInfo Member(Expression p_body)
        {
            // Value-type members come wrapped in a Convert node when the lambda returns object.
            if (p_body is UnaryExpression unary && unary.NodeType == ExpressionType.Convert)
                p_body = unary.Operand;
            if (p_body is MemberExpression member)
                return member.Member;
            throw new ArgumentException("Expression does not name a field or property: " + p_body);
        }
    }
}

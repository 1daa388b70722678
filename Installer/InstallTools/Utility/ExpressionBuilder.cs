/*
 * Turns a condition tree written as XML into a LINQ expression that yields a bool, checked against
 * the global properties dictionary given to the constructor. CreateFromXElement dispatches on the
 * element's local name, recursing through and/or groups and ending at globalProperty leaves, each
 * of which reads the dictionary. The dictionary is embedded as a constant reference, so the built
 * expression sees its contents at the time it is evaluated, not when it was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;

namespace InstallTools.Utility
{
    public class ExpressionBuilder
    {
        private readonly IDictionary<string, string> _globalProperties;

        public ExpressionBuilder(IDictionary<string, string> globalProperties)
        {
            _globalProperties = globalProperties;
        }

        public static bool IsExpression(XElement element)
        {
            // Only the first child element is checked; an element with no children is no
            // expression.
            return element != null && element.HasElements && // element should not be null
                    element.Elements().First().Name.LocalName.Equals("conditions", StringComparison.InvariantCultureIgnoreCase);
        }
        public Expression CreateFromXElement(XElement element)
        {
            Expression andExprValues;
            switch (element.Name.LocalName)
            {
                case "and":
                    andExprValues = CreateAndExpression(element.Elements());
                    break;
                case "or":
                    andExprValues = CreateOrExpression(element.Elements());
                    break;
                case "globalProperty":
                    andExprValues = CreateGlobalPropertyExpression(element);
                    break;
                default:
                    // Names are matched case-sensitively, so 'And' or 'globalproperty' end up
                    // here.
                    throw new Exception("Unknown element");
            }
            return andExprValues;
        }

        private Expression CreateGlobalPropertyExpression(XElement element)
        {
            var isPropExistParam = Expression.Variable(typeof(IDictionary<string, string>));
            // The Name and Value attributes are both required; a missing one makes .Value throw
            // NullReferenceException.
            var propertyName = element.Attribute("Name").Value;
            var expectedValue = element.Attribute("Value").Value;
            // A pipe in Value means any of several values. For example, Value='Pro|Ent' is
            // rewritten as an or of two globalProperty elements with the same Name and the values
            // 'Pro' and 'Ent', then built by the or path.
            if (expectedValue.Contains('|'))
            {
                var LookupValueElement = new XElement("or");
                var LookupValue = expectedValue.Split(new char[] { '|' });

                foreach (var value in LookupValue)
                {
                    LookupValueElement.Add(new XElement("globalProperty", new XAttribute("Name", propertyName), new XAttribute("Value", value)));
                }
                return CreateOrExpression(LookupValueElement.Elements());
            }

            Expression<Func<IDictionary<string, string>, bool>> containsKeyFunc = x => x.ContainsKey(propertyName);
            Expression<Func<IDictionary<string, string>, bool>> checkValueFunc = y => y[propertyName].Equals(expectedValue, StringComparison.InvariantCultureIgnoreCase);
            // AndAlso short-circuits, so the indexer in checkValueFunc is not reached for a
            // missing key and the leaf is simply false. The value comparison ignores case using
            // the invariant culture.
            return Expression.Block(new[] { isPropExistParam }, Expression.Assign(isPropExistParam, Expression.Constant(_globalProperties)),
                Expression.AndAlso(Expression.Invoke(containsKeyFunc, isPropExistParam), Expression.Invoke(checkValueFunc, isPropExistParam)));
        }

        private Expression CreateAndExpression(IEnumerable<XElement> elements)
        {
            var elementsQueue = new Queue<XElement>(elements);
            // An and/or element with no children makes this Dequeue throw
            // InvalidOperationException.
            var leftExpression = CreateFromXElement(elementsQueue.Dequeue());
            if (elementsQueue.Count == 0)
            {
                // A single child is wrapped in IsTrue, which yields the same bool.
                return Expression.IsTrue(leftExpression);
            }

            var rightExpression = CreateFromXElement(elementsQueue.Dequeue());
            // Expression.And on bool operands is a logical and that does not short-circuit, so
            // every child is evaluated. Children are folded left to right: children a, b and c
            // give (a & b) & c.
            var andExp = Expression.And(leftExpression, rightExpression);

            while (elementsQueue.Count > 0)
            {
                andExp = Expression.And(andExp, CreateFromXElement(elementsQueue.Dequeue()));
            }

            return andExp;
        }

        private Expression CreateOrExpression(IEnumerable<XElement> elements)
        {
            var elementsQueue = new Queue<XElement>(elements);
            var leftExpression = CreateFromXElement(elementsQueue.Dequeue());
            if (elementsQueue.Count == 0)
            {
                return Expression.IsTrue(leftExpression);
            }

            var rightExpression = CreateFromXElement(elementsQueue.Dequeue());
            var orExp = Expression.Or(leftExpression, rightExpression);

            while (elementsQueue.Count > 0)
            {
                orExp = Expression.Or(orExp, CreateFromXElement(elementsQueue.Dequeue()));
            }

            return orExp;
        }
    }
}

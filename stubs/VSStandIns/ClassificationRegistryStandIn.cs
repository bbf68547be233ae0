// STAND-IN: Visual Studio's classification type registry (the editor's own implementation) is not
// served as a package. This replacement, for the tests only, makes one classification type a name
// on first request.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Classification;

namespace VSStandIns
{
    public class ClassificationRegistryStandIn : IClassificationTypeRegistryService
    {
        readonly Dictionary<string, IClassificationType> m_dictTypes = new Dictionary<string, IClassificationType>();

        /// <summary>
        /// An unknown name gets a new type here, which is kept for later calls. Visual Studio's
        /// registry returns null for a name that has no registered type.
        /// </summary>
        public IClassificationType GetClassificationType(string type)
        {
            IClassificationType qType;
            if (!m_dictTypes.TryGetValue(type, out qType))
            {
                qType = new ClassificationTypeStandIn(type);
                m_dictTypes[type] = qType;
            }
            return qType;
        }

        public ILayeredClassificationType GetClassificationType(ClassificationLayer layer, string type) { throw new NotSupportedException(); }
        public ILayeredClassificationType CreateClassificationType(ClassificationLayer layer, string type, IEnumerable<IClassificationType> baseTypes) { throw new NotSupportedException(); }
        public IClassificationType CreateClassificationType(string type, IEnumerable<IClassificationType> baseTypes) { throw new NotSupportedException(); }
        public IClassificationType CreateTransientClassificationType(IEnumerable<IClassificationType> baseTypes) { throw new NotSupportedException(); }
        public IClassificationType CreateTransientClassificationType(params IClassificationType[] baseTypes) { throw new NotSupportedException(); }
    }

    public class ClassificationTypeStandIn : IClassificationType
    {
        readonly string m_strName;

        public ClassificationTypeStandIn(string _strName)
        {
            m_strName = _strName;
        }

        public string Classification { get { return m_strName; } }
        bool IClassificationType.IsOfType(string type) { throw new NotSupportedException(); }
        IEnumerable<IClassificationType> IClassificationType.BaseTypes { get { throw new NotSupportedException(); } }
    }
}

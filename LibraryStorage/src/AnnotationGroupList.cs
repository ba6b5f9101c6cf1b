/*
 * Keeps annotations in numbered groups that grow as needed, and remembers the group last added to
 * so that repeated adds to one group skip the lookup and padding. setGroups replaces all groups
 * and clears that memory. clone gives each group its own new list but shares the Annotation
 * objects.
 */
namespace LibraryStorage
{
    using System;
    using System.Collections.Generic;

    public class AnnotationGroupList
    {
        /// <summary>
        /// Points to groups[lastGroup] and is only valid while lastGroup is not -1.
        /// </summary>
        private List<Annotation> lastList;

        private List<List<Annotation>> groups = new List<List<Annotation>>();
        private int lastGroup = -1;

        // Accessors
        public List<List<Annotation>> Groups { get { return groups; } }

        // Mutators
        public void setGroups(List<List<Annotation>> groups)
        {
            this.groups = groups;
            lastGroup = -1;
            lastList = null;
        }

        // Other Methods
        public AnnotationGroupList clone()
        {
            AnnotationGroupList alist = new AnnotationGroupList();
            for (int i = 0; i < this.groups.Count; i++)
            {
                alist.groups.Add(new List<Annotation>(this.groups[i]));
            }
            return alist;
        }

        public void addAnnotation(int group, Annotation annotation)
        {
            if (lastGroup == group)
            {
                lastList.Add(annotation);
                return;
            }

            // Adds empty groups up to the requested index. For example, group 3 on an empty
            // instance adds four lists, for groups 0 through 3.
            while (group >= groups.Count)
            {
                groups.Add(new List<Annotation>());
            }

            lastGroup = group;
            lastList = groups[group];
            lastList.Add(annotation);
        }

        public List<Annotation> getGroup(int group)
        {
            return groups[group];
        }

        public Annotation get(int group, int index)
        {
            return groups[group][index];
        }

        public int Count { get { return groups.Count; } }
    }

}

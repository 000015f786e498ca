/*
 * Plain data carriers for application tests. A group has a name and its tests, and each test has a
 * guest OS type, a command, a custom flag (false unless set) and a collection of parameters, each
 * with a name, text, order number, control type and attributes string.
 */
using System;
using System.Collections.Generic;

namespace zenmerio.rdr.domain.dtos
{
    public class AppTestDto
    {
        public Guid id { get; set; }
        public string title { get; set; }
        public string guest_os_type { get; set; }

        public string command { get; set; }

        public bool is_custom { get; set; }

        public AppTestDto()
        {
            this.is_custom = false;
        }

        public virtual ICollection<AppTestParamDto> app_test_params { get; set; }
    }

    public class AppTestGroupDto
    {
        public string name { get; set; }

        public virtual ICollection<AppTestDto> app_tests { get; set; }
    }

    public class AppTestParamDto
    {
        public string text { get; set; }
        public string name { get; set; }

        /// <summary>
        /// Plain integer position value; nothing in these classes checks it for uniqueness or
        /// range.
        /// </summary>
        public int order { get; set; }

        public string control_type { get; set; }

        public string attributes { get; set; }
    }
}

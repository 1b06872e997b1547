/*
 * Defines a MediatR request for the files and folders under a path, plus a response shape that
 * pairs a path with its items.
 */
using System.Collections.Generic;
using ALDANIX.Business.Entity;
using MediatR;

namespace LabWebPortalCore.Handlers
{
    public class DirectoryListing : IRequest<List<FileFolderInfo>>
    {
        public string FolderPath { get; set; }

        public static DirectoryListing Load(string path)
        {
            return new DirectoryListing
            {
                FolderPath = path
            };
        }
    }
    public class DirectoryListingResponse
    {
        public string Path { get; set; }
        /// <summary>
        /// Starts as an empty list, so an unfilled response has no null Items.
        /// </summary>
        public List<FileFolderInfo> Items { get; set; } = new List<FileFolderInfo>();
    }
}

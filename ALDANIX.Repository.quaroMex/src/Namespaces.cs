// Namespaces of this layer that the files import but take no type from.
namespace ALDANIX.Repository.quaroMex.Extension { }
namespace ALDANIX.Repository.quaroMex.Jobs { }
namespace ALDANIX.Repository.quaroMex.Migration { }
namespace ALDANIX.Repository.quaroMex.Service { }
namespace ALDANIX.Repository.quaroMex.SpecimenLogic { }
namespace ALDANIX.Repository.quaroMex.SystemTask { }
namespace ALDANIX.Repository.quaroMex.Tier0 { }

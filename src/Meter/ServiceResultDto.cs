/*
 * General result wrapper. IsSuccess starts true, so failure must be set explicitly; it also holds
 * a message and two untyped payloads.
 */
namespace Jallevex.ExtendPort.Data.Meter
{
    public class ServiceResultDto
    {
        public ServiceResultDto()
        {
            this.IsSuccess = true;
        }

        public bool IsSuccess { get; set; }
        public string Message { get; set; }

        public object Data { get; set; }
        public object Other { get; set; }
    }
}
